/*
 * CloudApiClientException subtype marked as a data contract that adds nothing beyond the message.
 */
using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.CloudApi.Client
{
	[DataContract]
	public class ConnectionNotInitializedException : CloudApiClientException
	{
		public ConnectionNotInitializedException(String message)
			: base(message)
		{
		}
	}
}
