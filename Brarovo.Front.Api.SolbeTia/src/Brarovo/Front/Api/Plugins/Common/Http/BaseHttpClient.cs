/*
 * Wraps HttpClient in a synchronous JSON client that derived service clients build on. The typed
 * Get, Put, Post, Delete and Head helpers all go through SendRequestByMethod. It builds the URL
 * from the base address, the relative path and the query in a RequestInfo, serializes the payload
 * with the shared serializer settings, sends the request, and turns the body into the caller's
 * type. Transport and HTTP failures are not thrown: they come back as a default result plus a
 * status code, so callers check the out status or the returned bool. Request and response logging
 * follows the client flag unless a RequestInfo overrides it for one call.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Plugins.Common.Http.Models;
using Brarovo.Front.Api.Plugins.Common.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Brarovo.Front.Api.Plugins.Common.Http
{
    public abstract class BaseHttpClient : IDisposable
    {
        /// <summary>
        /// When a derived class sets this to true, the relative path is used as the whole address
        /// and the base URL is ignored.
        /// </summary>
        protected bool skipBaseUrl = false;
        private readonly string url;
        protected readonly string name;
        protected readonly JsonSerializerSettings serializerSettings;
        private readonly bool log;
        private readonly TimeSpan? timeout;

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Only these four codes count as success for the bool-returning helpers, for the
        /// empty-answer check and for choosing Info or Warn logging. Any other 2xx code, such as
        /// 206, is treated like a failure here.
        /// </summary>
        private readonly HashSet<HttpStatusCode> SuccessStatusCodes
            = new HashSet<HttpStatusCode> {
                HttpStatusCode.OK,
                HttpStatusCode.Created,
                HttpStatusCode.Accepted,
                HttpStatusCode.NoContent
            };

        public BaseHttpClient(string name, string baseUrl, bool log = false, JsonSerializerSettings jsonSerializerSettings = null, TimeSpan? timeout = null)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentNullException("baseUrl");

            if (!baseUrl.EndsWith("/"))
                baseUrl += "/";

            this.url = baseUrl;
            this.name = name;
            this.serializerSettings = jsonSerializerSettings ?? new JsonSerializerSettings { Formatting = Formatting.None };
            this.log = log;
            this.timeout = timeout;
            // Set only after every field is assigned. SendRequestByMethod refuses to send while
            // this is false.
            this.IsInitialized = true;
        }

        public virtual void Dispose()
        {
        }

        #region Get method
        protected T Get<T>(string relativePath, out HttpStatusCode statusCode, string query = null)
        {
            return this.SendRequestByMethod<T>(HttpMethod.Get, relativePath, out statusCode, out _, new RequestInfo(query));
        }

        /// <summary>
        /// Blank keys and values are dropped by QueryBuilder. A null or empty dictionary gives an
        /// empty query, so no "?" is appended.
        /// </summary>
        protected T Get<T>(string relativePath, out HttpStatusCode statusCode, Dictionary<string, string> queryParams = null)
        {
            return this.SendRequestByMethod<T>(HttpMethod.Get, relativePath, out statusCode, out _, new RequestInfo(QueryBuilder.BuildQuery(queryParams)));
        }
        #endregion

        #region Put method
        /// <summary>
        /// The raw response body is returned through response. The bool is true only for one of the
        /// four success codes.
        /// </summary>
        protected bool Put(string relativePath, out string response, object data = null, Dictionary<string, string> headers = null)
        {
            response = this.SendRequestByMethod<string>(HttpMethod.Put, relativePath, out var statusCode, out _, new RequestInfo(data, headers));
            return this.SuccessStatusCodes.Contains(statusCode);
        }

        protected T Put<T>(string relativePath, out HttpStatusCode statusCode, object data = null, Dictionary<string, string> headers = null)
        {
            return this.SendRequestByMethod<T>(HttpMethod.Put, relativePath, out statusCode, out _, new RequestInfo(data, headers));
        }
        #endregion

        #region Post method
        protected bool Post(string relativePath, object data = null)
        {
            return Post(relativePath, out _, data);
        }

        protected bool Post(string relativePath, out HttpStatusCode statusCode, object data = null)
        {
            this.SendRequestByMethod<string>(HttpMethod.Post, relativePath, out statusCode, out _, new RequestInfo(data));
            return this.SuccessStatusCodes.Contains(statusCode);
        }

        protected T Post<T>(string relativePath, object data = null)
        {
            return this.Post<T>(relativePath, out _, data);
        }

        protected T Post<T>(string relativePath, out HttpStatusCode statusCode, object data = null)
        {
            return this.SendRequestByMethod<T>(HttpMethod.Post, relativePath, out statusCode, out _, new RequestInfo(data));
        }

        protected T Post<T, TOut>(string relativePath, out TOut headerData, RequestInfo requestInfo)
        {
            return this.Post<T, TOut>(relativePath, out _, out headerData, requestInfo);
        }

        protected T Post<T>(string relativePath, out HttpStatusCode statusCode, RequestInfo requestInfo)
        {
            return this.SendRequestByMethod<T>(HttpMethod.Post, relativePath, out statusCode, out _, requestInfo);
        }

        /// <summary>
        /// The named response header is read as a string and converted to TOut. A failed conversion
        /// is logged and yields default rather than throwing.
        /// </summary>
        protected T Post<T, TOut>(string relativePath, out HttpStatusCode statusCode, out TOut headerData, RequestInfo requestInfo)
        {
            var result = this.SendRequestByMethod<T>(HttpMethod.Post, relativePath, out statusCode, out var headerStringData, requestInfo);
            try
            {
                if (string.IsNullOrEmpty(headerStringData))
                    headerData = default;
                else
                {
                    // Nullable targets are converted to their underlying type. For example, TOut
                    // int? with header "42" calls ChangeType("42", int) and then boxes the result
                    // into int?.
                    Type typeNullable = Nullable.GetUnderlyingType(typeof(TOut));
                    headerData = (TOut)Convert.ChangeType(headerStringData, typeNullable != null ? typeNullable : typeof(TOut));
                }
            }
            catch (Exception ex)
            {
                headerData = default;
                _logger.Error("Error on convert header data '" + headerStringData + "' to type " + typeof(TOut).Name, ex, "Post");
            }

            return result;
        }
        #endregion

        #region Delete method

        /// <summary>
        /// The response body is discarded; only the status is returned, which stays 300 if the
        /// request threw.
        /// </summary>
        protected HttpStatusCode Delete(string relativePath, Dictionary<string, string> headers = null)
        {
            var task = this.SendRequestByMethod<string>(HttpMethod.Delete, relativePath, out var statusCode, out _, new RequestInfo(headers));
            return statusCode;
        }
        #endregion

        #region Head method
        /// <summary>
        /// For HEAD, SendRequestByMethod returns the Content-Length header as text. This parses it,
        /// and returns null when the header is absent or unparsable.
        /// </summary>
        protected long? Head(string relativePath, out HttpStatusCode statusCode)
        {
            var sendResult = this.SendRequestByMethod<string>(HttpMethod.Head, relativePath, out statusCode, out _);
            if (!long.TryParse(sendResult, out long length))
                return null;
            return length;
        }
        #endregion

        #region SendRequestByMethod
        /// <summary>
        /// Argument problems (empty base URL without skipBaseUrl, empty path) throw. Everything
        /// from serialization through reading the response is caught, so a failed send returns
        /// default.
        /// </summary>
        protected T SendRequestByMethod<T>(HttpMethod method, string relativePath, out HttpStatusCode statusCode, out string headerData, RequestInfo requestInfo = null)
        {
            // Starts as 300, which is outside the success set. If the send throws, callers see a
            // non-success code instead of a stale value.
            statusCode = HttpStatusCode.MultipleChoices;
            headerData = null;
            requestInfo = requestInfo ?? new RequestInfo();

            if (!this.IsInitialized)
            {
                _logger.Error($"Request to '{relativePath}' failed: Client '{this.name}' not initialized");
                return default;
            }

            // A per-request Log value wins over the client-wide flag; null falls back to the flag.
            var log = requestInfo.Log.HasValue ? requestInfo.Log.Value : this.log;

            if (string.IsNullOrEmpty(this.url) && !this.skipBaseUrl)
                throw new ArgumentException("Url is not defined!");

            if (string.IsNullOrEmpty(relativePath))
                throw new ArgumentException("Relative path is not defined!");

            string responseContent = null;
            byte[] responseFiles = null;

            // A single leading slash is removed so it does not double up with the trailing slash
            // the constructor guarantees on the base URL.
            if (relativePath.StartsWith("/"))
                relativePath = relativePath.Substring(1);

            // The query is appended after "?" only when it is non-empty. With skipBaseUrl, the
            // relative path itself must be the full address.
            var requestUrl = this.skipBaseUrl ? $"{relativePath}{(string.IsNullOrEmpty(requestInfo.Query) ? null : "?" + requestInfo.Query)}"
                : $"{this.url}{relativePath}{(string.IsNullOrEmpty(requestInfo.Query) ? null : "?" + requestInfo.Query)}";
            string jsonData = null;

            try
            {
                jsonData = requestInfo.Data == null ? null : JsonConvert.SerializeObject(requestInfo.Data, this.serializerSettings);

                // A new HttpClient is created and disposed for every call. The timeout applies
                // only when one was given; otherwise the HttpClient default stands.
                using (var client = new HttpClient())
                {
                    if (this.timeout.HasValue)
                    {
                        client.Timeout = this.timeout.Value;
                    }

                    using (var httpContent = this.GetHttpContent(jsonData, requestInfo))
                    using (var request = new HttpRequestMessage(method, requestUrl))
                    {
                        AddDefaultHeadersToRequest(request);

                        // Per-request headers are added after the defaults from
                        // AddDefaultHeadersToRequest.
                        if (requestInfo.Headers?.Any() == true)
                            foreach (var header in requestInfo.Headers)
                                request.Headers.Add(header.Key, header.Value);

                        request.Content = httpContent;

                        if (log)
                        {
                            if (jsonData == null)
                                _logger.Info($"Send '{method.Method.ToUpper()}' request to address '{requestUrl}'.");
                            else
                                _logger.Info($"Send '{method.Method.ToUpper()}' request to address '{requestUrl}'. SendData: {jsonData}");
                        }

                        // The async send is blocked on, so the calling thread waits for the whole
                        // round trip.
                        using (var response = client.SendAsync(request).GetAwaiter().GetResult())
                        {
                            statusCode = response.StatusCode;

                            if (typeof(T) == typeof(byte[]))
                                responseFiles = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                            else
                                responseContent = method == HttpMethod.Head ? response.Content?.Headers?.ContentLength?.ToString() : response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                            // Only the first value of the requested header is kept, and only when
                            // the caller named one in RequestInfo.HeaderName.
                            if (!string.IsNullOrEmpty(requestInfo.HeaderName) && response.Headers.TryGetValues(requestInfo.HeaderName, out IEnumerable<string> values))
                                headerData = values.FirstOrDefault();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the innermost exception is logged, and only when logging is on. The status
                // code keeps its 300 starting value.
                while (ex.InnerException != null)
                    ex = ex.InnerException;

                if (log)
                {
                    if (jsonData == null)
                        _logger.Error($"Exception while '{method.Method.ToUpper()}' request to address '{requestUrl}'.", ex);
                    else
                        _logger.Error($"Exception while '{method.Method.ToUpper()}' request to address '{requestUrl}'. SendData: {jsonData}", ex);
                }
            }

            if (log)
            {
                if (this.SuccessStatusCodes.Contains(statusCode))
                    _logger.Info($"'{method.Method.ToUpper()}' request completed. Path: {requestUrl}, StatusCode: {statusCode}, Response: {(string.IsNullOrEmpty(responseContent) ? "<EMPTY>" : responseContent)}");
                else
                    _logger.Warn($"'{method.Method.ToUpper()}' request completed. Path: {requestUrl}, StatusCode: {statusCode}, Response: {(string.IsNullOrEmpty(responseContent) ? "<EMPTY>" : responseContent)}");

            }

            var isEmptyAnswer = false;
            // A success code with no text body and no bytes returns default. So string callers get
            // null rather than an empty string for an empty successful response.
            if (this.SuccessStatusCodes.Contains(statusCode) && string.IsNullOrEmpty(responseContent) && responseFiles == null)
            {
                isEmptyAnswer = true;
            }

            if (isEmptyAnswer)
                return default;

            // String and byte[] results are returned raw, without JSON deserialization, whatever
            // the status code.
            if (typeof(T) == typeof(string))
                return (T)(object)responseContent;

            if (typeof(T) == typeof(byte[]))
                return (T)(object)responseFiles;

            try
            {
                // Error bodies are also deserialized into T. A body that does not fit T is logged
                // as a warning and returns default.
                var result = !string.IsNullOrEmpty(responseContent) ? JsonConvert.DeserializeObject<T>(responseContent, this.serializerSettings) : default;
                return result;
            }
            catch (Exception ex)
            {
                _logger.Warn("Error on deserialize request data '" + responseContent + "' to type " + typeof(T).Name, ex, "SendRequestByMethod");
                return default;
            }
        }

        protected virtual void AddDefaultHeadersToRequest(HttpRequestMessage request)
        {
        }
        #endregion

        /// <summary>
        /// Returns null when there is no payload, so GET, HEAD and DELETE requests carry no
        /// content.
        /// </summary>
        private HttpContent GetHttpContent(string json, RequestInfo requestInfo)
        {
            if (requestInfo.Data == null)
                return null;

            // Content-Length is set to the UTF-8 byte count of the JSON, which can exceed its
            // character count for non-ASCII text.
            var bytes = string.IsNullOrEmpty(json) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(json);

            return new StringContent(json, Encoding.UTF8, "application/json")
            {
                Headers =
                {
                    ContentLength = bytes.Length
                }
            };
        }

        private static readonly PluginLogger _logger = new PluginLogger(nameof(BaseHttpClient));
    }
}
