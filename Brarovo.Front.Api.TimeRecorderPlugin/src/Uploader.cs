/*
 * Sends XML commands to a time-recording device over HTTP, parses its XML replies and reports
 * whether the device answers. SendDirectRequest serializes a request object, sends it with the
 * custom TD10 method to the configured url, and deserializes the reply into the requested type. It
 * turns every failure into an ErrorResponse instead of throwing. IsConnected probes the device
 * with a GetDate command through the same path. It caches a success until a later failed request
 * clears the flag.
 */
using System;
using System.Xml;
using System.Net.Http;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using Brarovo.Front.Api.TimeRecorderPlugin.Dtos;
using Brarovo.Front.Api.TimeRecorderPlugin.Helpers;

namespace Brarovo.Front.Api.TimeRecorderPlugin {
    class Uploader {

        public bool IsConnected {
            get {
                // Only a false flag triggers a probe, so after one success no further request is
                // made until SendDirectRequest fails and resets _isConnected.
                if(!_isConnected) {
                    _isConnected = CheckConnection();
                }
                return _isConnected;
            }
        }

        private bool _isConnected = false;

        private bool CheckConnection() {
            var isConnected = false;
            PluginContext.Log.Info($"Uploader.CheckConnection :: started.");

            (var response, var errorResponse) = SendDirectRequest<Td10Request, Td10DateResponse>(new Td10Request(EnumTd10Command.GetDate));

            // Any exception from GetErrorResult leaves the result false. Reaching the assignment
            // means the call accepted this response and error pair without throwing.
            try {
                PluginHelpers.GetErrorResult(response?.Error, errorResponse, null);
                isConnected = true;
            }
            catch {}

            PluginContext.Log.Info($"Uploader.CheckConnection :: finished.");
            return isConnected;
        }

        public Uploader(string _url) {
            _isConnected = false;

            PluginContext.Log.Info($"TimeRecorderTd10Plugin.Uploader :: started.");
            url = _url;
            client = new HttpClient();
            client.BaseAddress = new System.Uri(url);
            // HttpClient cancels requests that run past ten seconds, and SendDirectRequest reports
            // that cancellation as a timeout.
            client.Timeout = TimeSpan.FromSeconds(10);
            client.DefaultRequestHeaders.Add("User-Agent", "TimeRecorder");
            // Connection: close makes every request open a new connection instead of reusing one.
            client.DefaultRequestHeaders.ConnectionClose = true;
		}

        private void printErrorAttribute(Object sender, XmlAttributeEventArgs args) {
			var msg = string.Format(@"{0}
Unknown Attribute :{1}
Line: {2}
Pos :{3}", sender, args.Attr, args.LineNumber, args.LinePosition);
            PluginContext.Log.Error(msg);
            throw new Exception(msg);
		}

		private void printErrorElement(Object sender, XmlElementEventArgs args) {
			var msg = string.Format(@"{0}
Unknown Element : {1}
Line: {2}
Pos :{3}", sender, args.Element, args.LineNumber, args.LinePosition);
            PluginContext.Log.Error(msg);
            throw new Exception(msg);
		}

		private void printErrorNode(Object sender, XmlNodeEventArgs args) {
			var msg = string.Format(@"{0}
Unknown Node : {1}
Line: {2}
Pos :{3}", sender, args.Name, args.LineNumber, args.LinePosition);
            PluginContext.Log.Error(msg);
            throw new Exception(msg);
		}

        /// <summary>
        /// Each handler throws, which aborts Deserialize. A reply with any unexpected attribute,
        /// element or node therefore ends in the generic catch of SendDirectRequest with code
        /// 10000.
        /// </summary>
        private XmlDeserializationEvents CatchXmlError() {
                var deserializationEvents = new XmlDeserializationEvents();
                deserializationEvents.OnUnknownAttribute += printErrorAttribute;
                deserializationEvents.OnUnknownElement += printErrorElement;
                deserializationEvents.OnUnknownNode += printErrorNode;
                return deserializationEvents;
        }

        /// <summary>
        /// Returns a pair: Response is set on success, and Error is set when anything fails. A
        /// WebException gives code 20000 and any other exception gives 10000, and neither is
        /// rethrown. A failure also sets _isConnected to false, so the next IsConnected read probes
        /// the device again.
        /// </summary>
        public (TResponse Response, ErrorResponse Error) SendDirectRequest<TRequest, TResponse>(TRequest requestData) where TResponse : class {
            PluginContext.Log.Info($"Uploader.SendDirectRequest :: started.");
            (TResponse Response, ErrorResponse Error) result = (Response : default(TResponse), Error : null);
            ErrorResponse errorResponse = null;

            try {
                var xmlRequestData = new XmlSerializer(typeof(TRequest));
                var requestContent = string.Empty;
                using (var sw = new Utf8StringWriter()) {
                    using (var xmlTextWriter = XmlWriter.Create(sw)) {
                        xmlRequestData.Serialize(xmlTextWriter, requestData);
                        requestContent = sw.ToString().RemoveAllNamespaces();
                    }
                }

                PluginHelpers.Debug(
                    PluginContext.Log,
                    $"Uploader.SendDirectRequest :: Request {url} =>\n{requestContent}"
                );

                var responseContent = string.Empty;
                // RequestUri is the absolute url, so BaseAddress plays no part here. The body is
                // UTF-8 text/xml sent with the non-standard TD10 method.
                var request = new HttpRequestMessage {
                    Content = new StringContent(requestContent, Encoding.UTF8, "text/xml"),
                    RequestUri = new Uri(url),
                    Method = new HttpMethod("TD10")
                };

                // The continuation turns a cancelled task, which is how the ten-second timeout
                // shows up, and a faulted task into exceptions with readable messages. GetResult
                // blocks the caller until the send is finished.
                using (var response = client.SendAsync(request).ContinueWith((res) =>
                {
                    if (res.IsCanceled) throw new System.Net.WebException($"Запрос прерван по таймауту. {res?.Exception?.Message}", res?.Exception);
                    if (res.IsFaulted) throw new System.Net.WebException($"Запрос не выполнен. {res?.Exception?.Message}", res?.Exception);
                    return res.Result;
                }).GetAwaiter().GetResult()) {
                    if (!response.IsSuccessStatusCode) {
                        throw new ArgumentException($"{response.ReasonPhrase} ({response.StatusCode}).");
                    }

                    responseContent = response.Content.ReadAsStringAsync().Result;

                    // An empty body counts as a failure and ends in the generic catch with code
                    // 10000.
                    if (string.IsNullOrEmpty(responseContent)) {
                        throw new ArgumentNullException("Data not received from device");
                    }

                    PluginHelpers.Debug(PluginContext.Log, $"Uploader.SendDirectRequest :: Response =>\n{responseContent}");

                    var xmlResponseData = new XmlSerializer(typeof(TResponse));
                    using (var sr = new StringReader(responseContent))
                    using (var xmlTextReader = XmlReader.Create(sr)) {
                        var data = (TResponse) xmlResponseData.Deserialize(xmlTextReader, CatchXmlError());
                        result.Response = data;
                    }
                }

                PluginContext.Log.Info($"Uploader.SendDirectRequest :: finished.");
            }
            catch (System.Net.WebException e) {
                _isConnected = false;
                errorResponse = new ErrorResponse { ErrorCode = (int)EnumErrorCodes.ConnectionError, ErrorMessage = e.Message };
                PluginContext.Log.Error($"Uploader.SendDirectRequest (WebException) :: {e.Message}", e);
                result.Error = errorResponse;
            }
            catch (Exception e) {
                _isConnected = false;
                errorResponse = new ErrorResponse { ErrorCode = (int)EnumErrorCodes.NoDataReceived, ErrorMessage = e.Message };
                PluginContext.Log.Error($"Uploader.SendDirectRequest (Exception) :: {e.Message}", e);
                result.Error = errorResponse;
            }

            return result;
        }

        HttpClient client = null;
        string url = null;

        /// <summary>
        /// Only logs the end of the uploader's use.
        /// </summary>
        public void Dispose() {
            PluginContext.Log.Info($"TimeRecorderTd10Plugin.Uploader :: finished.");
        }
    }
}
