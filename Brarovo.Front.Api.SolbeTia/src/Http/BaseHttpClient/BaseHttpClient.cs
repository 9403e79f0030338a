/*
 * Sends GET, PUT, POST, DELETE and HEAD requests against a base URL through protected helpers for
 * subclasses. Each helper packs its arguments into a RequestInfo and forwards to
 * SendRequestByMethod. That method builds the URI, serializes Data to JSON, adds default and
 * per-request headers, and sends synchronously. It then turns the reply into a string, a byte
 * array or a deserialized object. Exceptions raised while serializing, sending or reading are
 * caught rather than thrown, so callers judge the outcome from the status code out-parameter or
 * from the bool helpers' SuccessStatusCodes check. Subclasses may set skipBaseUrl and override
 * AddDefaultHeadersToRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Logger;

namespace Brarovo.Front.Api.SolbeTia.Http.BaseHttpClient {
	public abstract class BaseHttpClient : IDisposable {
		/// <summary>
		/// Statuses 200, 201, 202 and 204 count as success; any other code, including the 300
		/// placeholder set before sending, is treated as failure by the bool helpers and the
		/// logging.
		/// </summary>
		private readonly HashSet<HttpStatusCode> SuccessStatusCodes = new HashSet<HttpStatusCode>()
		{HttpStatusCode.OK, HttpStatusCode.Created, HttpStatusCode.Accepted, HttpStatusCode.NoContent};

		/// <summary>
		/// When true, the relative path (after one leading slash is stripped) is used as the whole
		/// address and url is ignored.
		/// </summary>
		protected bool skipBaseUrl = false;

		/// <summary>
		/// Ends with a slash, because the constructor appends one, so joining it with a relative
		/// path whose leading slash was stripped gives exactly one separator.
		/// </summary>
		private readonly string url;

		protected readonly string name;

		protected readonly JsonSerializerSettings serializerSettings;

		/// <summary>
		/// Client-wide logging switch; a non-null RequestInfo.Log overrides it for a single
		/// request.
		/// </summary>
		private readonly bool log;

		/// <summary>
		/// Checked by SendRequestByMethod, which logs an error and returns default(T) when it is
		/// false.
		/// </summary>
		public bool IsInitialized { get; private set; }

		/// <summary>
		/// Throws for a null, empty or whitespace base URL and appends a missing trailing slash, so
		/// "api" becomes "api/". Without custom settings, JSON is serialized unindented.
		/// </summary>
		public BaseHttpClient(string name, string baseUrl, bool log = false, JsonSerializerSettings jsonSerializerSettings = null) {
			if (string.IsNullOrWhiteSpace(baseUrl)) {
				throw new ArgumentNullException(nameof(baseUrl));
			}

			if (!baseUrl.EndsWith("/")) {
				baseUrl = baseUrl + "/";
			}

			url = baseUrl;
			this.name = name;
			serializerSettings = jsonSerializerSettings ?? new JsonSerializerSettings {
				Formatting = Formatting.None
			};
			this.log = log;
			IsInitialized = true;
		}

		public virtual void Dispose() { }

		protected T Get<T>(string relativePath, out HttpStatusCode statusCode, string query = null) {
			return SendRequestByMethod<T>(
				HttpMethod.Get,
				relativePath,
				out statusCode,
				out _,
				new RequestInfo(query)
			);
		}

		/// <summary>
		/// The dictionary is turned into a query string by QueryBuilder.BuildQuery; if the result
		/// is null or empty, no '?' is appended.
		/// </summary>
		protected T Get<T>(string relativePath, out HttpStatusCode statusCode, Dictionary<string, string> queryParams = null) {
			return SendRequestByMethod<T>(
				HttpMethod.Get,
				relativePath,
				out statusCode,
				out _,
				new RequestInfo(QueryBuilder.BuildQuery(queryParams))
			);
		}

		/// <summary>
		/// Returns true only for a status in SuccessStatusCodes. response holds the raw body, or
		/// null when the call succeeded with an empty body.
		/// </summary>
		protected bool Put(string relativePath, out string response, object data = null, Dictionary<string, string> headers = null) {
			response = SendRequestByMethod<string>(
				HttpMethod.Put,
				relativePath,
				out var statusCode,
				out _,
				new RequestInfo(data, headers)
			);

			return SuccessStatusCodes.Contains(statusCode);
		}


		protected T Put<T>(string relativePath, out HttpStatusCode statusCode, object data = null, Dictionary<string, string> headers = null) {
			return SendRequestByMethod<T>(
				HttpMethod.Put,
				relativePath,
				out statusCode,
				out _,
				new RequestInfo(data, headers)
			);
		}

		protected bool Post(string relativePath, object data = null) => Post(relativePath, out _, data);

		protected bool Post(string relativePath, out HttpStatusCode statusCode, object data = null) {
			SendRequestByMethod<string>(
				HttpMethod.Post,
				relativePath,
				out statusCode,
				out _,
				new RequestInfo(data)
			);

			return SuccessStatusCodes.Contains(statusCode);
		}

		protected T Post<T>(string relativePath, object data = null) => Post<T>(relativePath, out _, data);

		protected T Post<T>(string relativePath, out HttpStatusCode statusCode, object data = null) {
			return SendRequestByMethod<T>(
				HttpMethod.Post,
				relativePath,
				out statusCode,
				out _,
				new RequestInfo(data)
			);
		}

		/// <summary>
		/// Discards the status code; headerData comes from the response header named in
		/// requestInfo.HeaderName.
		/// </summary>
		protected T Post<T, TOut>(string relativePath, out TOut headerData, RequestInfo requestInfo) =>
			Post<T, TOut>(relativePath, out _, out headerData, requestInfo);

		protected T Post<T>(string relativePath, out HttpStatusCode statusCode, RequestInfo requestInfo) {
			return SendRequestByMethod<T>(HttpMethod.Post, relativePath, out statusCode, out _, requestInfo);
		}

		protected T Post<T, TOut>(string relativePath, out HttpStatusCode statusCode, out TOut headerData, RequestInfo requestInfo) {
			var response = SendRequestByMethod<T>(
				HttpMethod.Post,
				relativePath,
				out statusCode,
				out string headerRawData,
				requestInfo
			);

			// The first value of the requested header is converted with Convert.ChangeType,
			// unwrapping Nullable so "42" with TOut = int? becomes 42. A missing header gives
			// default, and a failed conversion is logged and also gives default rather than
			// throwing.
			try {
				if (string.IsNullOrEmpty(headerRawData)) {
					headerData = default(TOut);
				} else {
					var convertType = Nullable.GetUnderlyingType(typeof(TOut)) ?? typeof(TOut);
					headerData = (TOut) Convert.ChangeType(headerRawData, convertType);
				}
			} catch (Exception e) {
				headerData = default(TOut);
				_logger.Error($"Error on convert header data '{headerRawData}' to type {typeof(TOut).Name}", e,
					nameof(Post));
			}

			return response;
		}

		/// <summary>
		/// Returns the raw status, which stays 300 (MultipleChoices) if an exception prevented a
		/// response.
		/// </summary>
		protected HttpStatusCode Delete(string relativePath, Dictionary<string, string> headers = null) {
			SendRequestByMethod<string>(
				HttpMethod.Delete,
				relativePath,
				out var statusCode,
				out _,
				new RequestInfo(headers)
			);

			return statusCode;
		}

		protected long? Head(string relativePath, out HttpStatusCode statusCode) {
			var ret = SendRequestByMethod<string>(
				HttpMethod.Head,
				relativePath,
				out statusCode,
				out _
			);

			// For HEAD, SendRequestByMethod returns the Content-Length header as a string, which
			// is parsed here. A missing length, or a success with no length, gives null.
			return long.TryParse(ret, out var lenght) ? (long?) lenght : null;
		}

		/// <summary>
		/// Throws ArgumentException for a missing base URL (unless skipBaseUrl) or a missing
		/// relative path. Anything thrown later is caught and logged only when logging is on,
		/// leaving statusCode at 300.
		/// </summary>
		protected T SendRequestByMethod<T>(HttpMethod method, string relativePath, out HttpStatusCode statusCode, out string headerData,
			RequestInfo requestInfo = null)
		{
			// 300 is not a success code, so it marks "no response received" when an exception
			// skips the assignment from the response.
			statusCode = HttpStatusCode.MultipleChoices;
			headerData = null;
			// Lets callers pass null, as Head does, and still read Query, Data and Headers below.
			requestInfo = requestInfo ?? new RequestInfo();

			if (!IsInitialized) {
				_logger.Error($"Request to '{relativePath}' failed: Client '{name}' not initialized", null,
					nameof(SendRequestByMethod));
				return default(T);
			}

			var log = requestInfo.Log.HasValue ? requestInfo.Log.Value : this.log;

			if (string.IsNullOrEmpty(url) && !skipBaseUrl) {
				throw new ArgumentException("Url is not defined!");
			}

			if (string.IsNullOrEmpty(relativePath)) {
				throw new ArgumentException("Relative path is not defined!");
			}

			var rawContent = default(string);
			var binaryContent = default(byte[]);

			// Only one leading slash is removed, so "/users" joined with base "api/" gives
			// "api/users".
			if (relativePath.StartsWith("/"))
				relativePath = relativePath.Substring(1);

			// With query "a=1" the address becomes "api/users?a=1"; an empty query adds nothing.
			var uri = skipBaseUrl ? $"{relativePath}{(string.IsNullOrEmpty(requestInfo.Query) ? null : $"?{requestInfo.Query}")}" :
				$"{url}{relativePath}{(string.IsNullOrEmpty(requestInfo.Query) ? null : $"?{requestInfo.Query}")}";
			var sendData = default(string);

			try {
				sendData = requestInfo.Data == null
					? null
					: JsonConvert.SerializeObject(requestInfo.Data, serializerSettings);

				using (var client = new HttpClient()) {
					using (var content = GetHttpContent(sendData, requestInfo)) {
						using (var request = new HttpRequestMessage(method, uri)) {
							// Subclass default headers are added before the per-request headers.
							AddDefaultHeadersToRequest(request);

							if (requestInfo.Headers?.Any() ?? false) {
								foreach (var item in requestInfo.Headers)
									request.Headers.Add(item.Key, item.Value);
							}

							// Content is null when Data is null, so requests without data send no
							// body.
							request.Content = content;

							if (log) {
								if (sendData == null)
									_logger.Info($"Send '{method.Method.ToUpper()}' request to address '{uri}'.",
										nameof(SendRequestByMethod));
								else
									_logger.Info(
										$"Send '{method.Method.ToUpper()}' request to address '{uri}'. SendData: {sendData}",
										nameof(SendRequestByMethod));
							}

							// Blocks on the async send. A non-success HTTP status does not throw
							// here; it is only recorded.
							using (var response = client.SendAsync(request).GetAwaiter().GetResult()) {
								statusCode = response.StatusCode;

								// byte[] results read the raw body. HEAD reads Content-Length
								// instead of a body, and every other request reads the body as a
								// string.
								if (typeof(T) == typeof(byte[])) {
									binaryContent = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
								} else {
									rawContent = method == HttpMethod.Head
										? response.Content?.Headers?.ContentLength?.ToString()
										: response.Content.ReadAsStringAsync()
											.GetAwaiter().GetResult();
								}

								if (!string.IsNullOrEmpty(requestInfo.HeaderName) &&
									response.Headers.TryGetValues(requestInfo.HeaderName, out var values)
								) {
									headerData = values.FirstOrDefault();
								}
							}
						}
					}
				}
			} catch (Exception ex) {
				// Unwraps to the innermost exception so the log shows the root cause rather than
				// the wrappers.
				while (ex.InnerException != null) {
					ex = ex.InnerException;
				}

				if (log) {
					if (sendData == null) {
						_logger.Error($"Exception while '{method.Method.ToUpper()}' request to address '{uri}'.",
							ex, nameof(SendRequestByMethod));
					} else {
						_logger.Error(
							$"Exception while '{method.Method.ToUpper()}' request to address '{uri}'. SendData: {sendData}",
							ex, nameof(SendRequestByMethod));
					}
				}
			}

			if (log) {
				if (SuccessStatusCodes.Contains(statusCode)) {
					_logger.Info(
						$"'{method.Method.ToUpper()}' request completed. Path: {uri}, StatusCode: {statusCode}, Response: {(string.IsNullOrEmpty(rawContent) ? "<EMPTY>" : rawContent)}",
						nameof(SendRequestByMethod));
				} else {
					_logger.Warn(
						$"'{method.Method.ToUpper()}' request completed. Path: {uri}, StatusCode: {statusCode}, Response: {(string.IsNullOrEmpty(rawContent) ? "<EMPTY>" : rawContent)}",
						null, nameof(SendRequestByMethod));
				}
			}

			var defaultResult = false;

			// When T is not byte[], a success with an empty body returns default(T), e.g. a 204
			// gives null. For byte[] the read array is non-null, so an empty array is returned
			// instead.
			if (SuccessStatusCodes.Contains(statusCode) && string.IsNullOrEmpty(rawContent) && binaryContent == null)
				defaultResult = true;

			if (defaultResult) {
				return default(T);
			}

			// String results are returned raw, so bodies of non-success responses also reach the
			// caller.
			if (typeof(T) == typeof(string)) {
				return (T) (object) rawContent;
			}

			if (typeof(T) == typeof(byte[])) {
				return (T) (object) binaryContent;
			}

			// Other types are deserialized with the same settings used for sending; a body that
			// fails to parse is logged and gives default(T).
			try {
				return !string.IsNullOrEmpty(rawContent)
					? JsonConvert.DeserializeObject<T>(rawContent, serializerSettings)
					: default(T);
			} catch (Exception ex) {
				_logger.Warn($"Error on deserialize request data '{rawContent}' to type {typeof(T).Name}", ex,
					nameof(SendRequestByMethod));
				return default(T);
			}
		}

		protected virtual void AddDefaultHeadersToRequest(HttpRequestMessage request) { }

		/// <summary>
		/// Returns null when there is no Data, so no body is sent. Otherwise the JSON is wrapped as
		/// UTF-8 application/json with Content-Length set to its UTF-8 byte count.
		/// </summary>
		private HttpContent GetHttpContent(string json, RequestInfo requestInfo) {
			if (requestInfo.Data == null) {
				return null;
			}

			var rawBytes = string.IsNullOrEmpty(json) ? new byte[0] : Encoding.UTF8.GetBytes(json);

			return new StringContent(json, Encoding.UTF8, "application/json") {
				Headers =
					{
						ContentLength = rawBytes.Length
					}
			};
		}

		/// <summary>
		/// Static, so one logger is shared by all client instances.
		/// </summary>
		private static readonly PluginLogger _logger = new PluginLogger(nameof(BaseHttpClient));
	}
}
