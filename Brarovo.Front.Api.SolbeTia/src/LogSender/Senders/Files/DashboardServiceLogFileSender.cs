/*
 * Zips log files into one archive and uploads it as a multipart form POST to a URL built from the
 * request data and the request id, then reports success and the response body. Two public
 * overloads take either stream factories or byte arrays. Each checks its arguments, names the
 * archive from the CRM id and the date, zips the input, and passes the result to a matching
 * private upload helper. Only the byte-array path rejects an empty archive.
 */
using Brarovo.Front.Api.SolbeTia.LogSender.Helpers;
using Brarovo.Front.Api.SolbeTia.LogSender.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.Plugins.Common.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.LogSender.Senders.Files
{
    internal class DashboardServiceLogFileSender : DashboardServiceLogSenderBase, ILogFileSender
    {
        /// <summary>
        /// Unlike the byte-array overload, this one uploads whatever stream the zip helper returns
        /// without checking its length.
        /// </summary>
        public async Task<LogSendResult> SendFilesByRequest(IEnumerable<(Func<Stream> streams, string FileName)> streams, WebSocketRequest request, GetLogFilesFromPluginRequestData requestData)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (streams == null)
            {
                throw new ArgumentNullException(nameof(streams));
            }

            if (requestData == null)
            {
                throw new ArgumentNullException(nameof(requestData));
            }

            // A null serviceOptions and a null or empty url both throw below, before any zipping
            // or network work starts.
            string text = requestData.serviceOptions?.url;
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentException("Url to download log is not defined");
            }

            Uri uploadUri = UriHelper.CombineUri(text, request.id.ToString());
            // The name is the base-class format filled with the CRM id and the date as
            // year-month-day, with .zip appended.
            string fileName = string.Format(STRING_FORMAT_ARCHIVE_NAME, request.crmId, requestData.date.ToString("yyyy-MM-dd")) + ".zip";
            Stream data = ZipArchiveCreator.CreateStream(streams);
            HttpResponseMessage response = await SendDataAsFileToUriAsync(data, fileName, uploadUri);
            string responseContent = await response.Content.ReadAsStringAsync();
            // Only status 200 counts as success, so a 201 or 204 reply gives a failed result,
            // though its body is still returned.
            return new LogSendResult(response.StatusCode == System.Net.HttpStatusCode.OK, responseContent);
        }

        public async Task<LogSendResult> SendFilesByRequest(IEnumerable<(byte[] streams, string FileName)> streams, WebSocketRequest request, GetLogFilesFromPluginRequestData requestData)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (streams == null)
            {
                throw new ArgumentNullException(nameof(streams));
            }

            if (requestData == null)
            {
                throw new ArgumentNullException(nameof(requestData));
            }

            string text = requestData.serviceOptions?.url;
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentException("Url to download log is not defined");
            }

            Uri uploadUri = UriHelper.CombineUri(text, request.id.ToString());
            string fileName = string.Format(STRING_FORMAT_ARCHIVE_NAME, request.crmId, requestData.date.ToString("yyyy-MM-dd")) + ".zip";
            // An empty archive returns a failed result here, so no HTTP request is made.
            byte[] array = ZipArchiveCreator.Create(streams);
            if (array.Length == 0)
            {
                return new LogSendResult(success: false, "No data to send");
            }

            HttpResponseMessage response = await SendDataAsFileToUriAsync(array, fileName, uploadUri);
            string responseContent = await response.Content.ReadAsStringAsync();
            return new LogSendResult(response.StatusCode == System.Net.HttpStatusCode.OK, responseContent);
        }

        /// <summary>
        /// The POST is awaited inside the using blocks, so the memory stream and client stay alive
        /// until it completes and are disposed afterward.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataAsFileToUriAsync(byte[] data, string fileName, Uri uploadUri)
        {
            using (MemoryStream memoryStream = new MemoryStream(data))
            using (HttpClient httpClient = new HttpClient())
            using (MultipartFormDataContent formData = new MultipartFormDataContent())
            {
                StreamContent streamContent = new StreamContent(memoryStream);
                streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                formData.Add(streamContent, "file", fileName);
                return await httpClient.PostAsync(uploadUri, formData);
            }
        }

        /// <summary>
        /// The caller's stream becomes the request body; disposing the form content at the end of
        /// the block also disposes its StreamContent and this stream.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataAsFileToUriAsync(Stream memoryStream, string fileName, Uri uploadUri)
        {
            using (HttpClient httpClient = new HttpClient())
            using (MultipartFormDataContent formData = new MultipartFormDataContent())
            {
                StreamContent streamContent = new StreamContent(memoryStream);
                streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                formData.Add(streamContent, "file", fileName);
                return await httpClient.PostAsync(uploadUri, formData);
            }
        }
    }
}
