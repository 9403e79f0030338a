/*
 * Serializable payload for the cloud connector: call settings, route, optional body and whether a
 * stream reply is wanted. Settings and route must be non-null, while a null body is accepted.
 */
using System;

namespace Brarovo.Front.Api.CloudApi.Client.Contracts
{
	[Serializable]
	public class Request
	{
		public Request(
			CallSettings callSettings,
			string route,
			string body,
			bool returnStream)
		{
			CallSettings = callSettings ?? throw new ArgumentNullException(nameof(callSettings));
			Route = route ?? throw new ArgumentNullException(nameof(route));
			Body = body;
			ReturnStream = returnStream;
		}

		public CallSettings CallSettings { get; }

		public string Route { get; }

		public string Body { get; }

		public bool ReturnStream { get; }
	}
}
