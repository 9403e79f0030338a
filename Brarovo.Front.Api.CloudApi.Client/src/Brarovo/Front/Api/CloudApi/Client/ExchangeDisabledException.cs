/*
 * Data-contract CloudApiClientException subtype that carries only a message.
 */
using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.CloudApi.Client
{
	[DataContract]
	public class ExchangeDisabledException : CloudApiClientException
	{
		public ExchangeDisabledException(String message)
			: base(message)
		{
		}
	}
}
