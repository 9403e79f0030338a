/*
 * Carries per-request options for BaseHttpClient.SendRequestByMethod: query string, extra headers,
 * a body object sent as JSON, the name of a response header to capture, and a logging override.
 * Properties are set only by constructors.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.SolbeTia.Http.BaseHttpClient {
	public class RequestInfo {
		public RequestInfo() { }

		public RequestInfo(string query, Dictionary<string, string> headers, object data, string headerName, bool? log = null) {
			Query = query;
			Headers = headers;
			Data = data;
			HeaderName = headerName;
			Log = log;
		}

		/// <summary>
		/// A lone string binds here rather than to the object constructor, so it becomes the query,
		/// not a body.
		/// </summary>
		public RequestInfo(string query) {
			Query = query;
		}

		public RequestInfo(object data) {
			Data = data;
		}

		public RequestInfo(Dictionary<string, string> headers) {
			Headers = headers;
		}

		public RequestInfo(object data, Dictionary<string, string> headers = null) {
			Headers = headers;
			Data = data;
		}

		public string Query { get; private set; }

		public Dictionary<string, string> Headers { get; private set; }

		public object Data { get; private set; }

		public string HeaderName { get; private set; }

		/// <summary>
		/// null defers to the client's own log flag.
		/// </summary>
		public bool? Log { get; private set; }
	}
}
