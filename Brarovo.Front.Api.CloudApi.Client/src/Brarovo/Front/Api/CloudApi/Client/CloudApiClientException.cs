/*
 * Base exception for client-side cloud API errors, carrying only a message.
 */
using System;

namespace Brarovo.Front.Api.CloudApi.Client
{
	public class CloudApiClientException : Exception
	{
		public CloudApiClientException(String message)
			: base(message)
		{
		}
	}
}
