/*
 * Uploads a log, given as text or as a memory stream, by HTTP POST to the request data's url with
 * the request id appended. Both public overloads check their input in the same order, then the
 * matching private overload posts the content with a new HttpClient. Only a 200 OK status counts
 * as success, and the response body is returned as the message either way.
 */
using Brarovo.Front.Api.SolbeTia.LogSender.Helpers;
using Brarovo.Front.Api.SolbeTia.LogSender.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.LogSender.Senders.Text
{
    internal class DashboardServiceLogTextSender : DashboardServiceLogSenderBase, ILogTextSender
    {
        public async Task<LogSendResult> SendTextByRequest(string text, WebSocketRequest request, GetLogTextFromPluginRequestData requestData)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (requestData == null)
            {
                throw new ArgumentNullException(nameof(requestData));
            }

            // Empty text gives an unsuccessful result and sends nothing, whereas a missing url
            // below throws.
            if (string.IsNullOrEmpty(text))
            {
                return new LogSendResult(success: false, "No data to send");
            }

            string url = requestData.url;
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url to download log is not defined");
            }

            Uri uploadUri = UriHelper.CombineUri(url, request.id.ToString());
            HttpResponseMessage response = await UploadTextToUriAsync(text, uploadUri);
            string responseText = await response.Content.ReadAsStringAsync();
            // Any other status, including other 2xx codes such as 204, counts as failure.
            return new LogSendResult(response.StatusCode == System.Net.HttpStatusCode.OK, responseText);
        }

        public async Task<LogSendResult> SendTextByRequest(MemoryStream stream, WebSocketRequest request, GetLogTextFromPluginRequestData requestData)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (requestData == null)
            {
                throw new ArgumentNullException(nameof(requestData));
            }

            // A null stream is handled like an empty one, as a failed result rather than an
            // exception.
            if (stream == null || stream.Length == 0)
            {
                return new LogSendResult(success: false, "No data to send");
            }

            string url = requestData.url;
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url to download log is not defined");
            }

            Uri uploadUri = UriHelper.CombineUri(url, request.id.ToString());
            HttpResponseMessage response = await UploadTextToUriAsync(stream, uploadUri);
            string responseText = await response.Content.ReadAsStringAsync();
            return new LogSendResult(response.StatusCode == System.Net.HttpStatusCode.OK, responseText);
        }

        private async Task<HttpResponseMessage> UploadTextToUriAsync(string text, Uri uploadUri)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                StringContent content = new StringContent(text, Encoding.UTF8);
                // Replacing the header drops the charset parameter StringContent would otherwise
                // add, though the body stays UTF-8 encoded.
                content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                // The response is awaited inside the using block, before the client is disposed.
                return await httpClient.PostAsync(uploadUri, content);
            }
        }

        private async Task<HttpResponseMessage> UploadTextToUriAsync(MemoryStream data, Uri uploadUri)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                // Unlike the string overload, no content type is set on this content.
                StreamContent content = new StreamContent(data);
                return await httpClient.PostAsync(uploadUri, content);
            }
        }
    }
}
