/*
 * Holds a reply body and an optional exception type name, which stays null unless supplied.
 */
namespace Brarovo.Front.Api.galveRio.Contracts {
	using System;
	
	[Serializable]
	public class Response {
		public Response(string body, string exceptionType = null) {
			Body = body;
			ExceptionType = exceptionType;
		}

		public string Body { get; }
		public string ExceptionType { get; }
	}
}
