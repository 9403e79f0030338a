/*
 * Carries the per-call options that BaseHttpClient.SendRequestByMethod reads: query text, extra
 * headers, the payload to serialize as JSON, the name of a response header to capture, and a
 * logging override. The setters are private, so an instance is fixed once constructed. A null Log
 * means the client-wide logging flag applies.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Plugins.Common.Http.Models
{
    public class RequestInfo
    {
        public RequestInfo() { }

        /// <summary>
        /// The only constructor that sets HeaderName, which is what makes Post&lt;T, TOut&gt; able
        /// to return a response header value.
        /// </summary>
        public RequestInfo(string query, Dictionary<string, string> headers, object data, string headerName, bool? log = null)
        {
            this.Query = query;
            this.Headers = headers;
            this.Data = data;
            this.HeaderName = headerName;
            this.Log = log;
        }

        public RequestInfo(bool log)
        {
            this.Log = log;
        }

        public RequestInfo(string query)
        {
            this.Query = query;
        }

        public RequestInfo(object data)
        {
            this.Data = data;
        }

        public RequestInfo(Dictionary<string, string> headers)
        {
            this.Headers = headers;
        }

        /// <summary>
        /// With the headers argument left out, this overload and the one taking a nullable log both
        /// match. A call with only data binds to the single-parameter data constructor instead.
        /// </summary>
        public RequestInfo(object data, Dictionary<string, string> headers = null)
        {
            this.Headers = headers;
            this.Data = data;
        }

        public RequestInfo(object data, bool? log = null)
        {
            this.Log = log;
            this.Data = data;
        }

        public string Query { get; private set; }

        public Dictionary<string, string> Headers { get; private set; }

        public object Data { get; private set; }

        public string HeaderName { get; private set; }

        public bool? Log { get; private set; }
    }
}
