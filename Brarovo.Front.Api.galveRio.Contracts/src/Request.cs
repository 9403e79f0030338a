/*
 * Pairs call settings with a route and a body; the constructor rejects null settings or route but
 * stores a null body as given.
 */
namespace Brarovo.Front.Api.galveRio.Contracts {
	using System;
	
	[Serializable]
	public class Request {
		public Request(CallSettings callSettings, string route, string body) {
			CallSettings = callSettings ?? throw new ArgumentNullException(nameof(callSettings));
			Route = route ?? throw new ArgumentNullException(nameof(route));
			Body = body;
		}

	    public CallSettings CallSettings { get; }

		public string Route { get; }

		public string Body { get; }
	}
}
