/*
 * Packs log files into one in-memory zip archive and uploads it with an HTTP PUT as a multipart
 * file to a URL taken from the request data. The two SendFilesByRequest overloads turn stream
 * factories or byte arrays into the shape SendFiles takes, and they pass on the request's crmId
 * and id. SendFiles checks its input, names the archive from the crmId and date, and appends the
 * id to the URL when one is given. It then hands the archive to SendDataAsFileToUriAsync. The
 * result is a success only on status 200, and it carries the status and the response body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.LogSender.Helpers;
using System.Linq;
using Brarovo.Front.Api.SolbeTia.LogSender.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.Plugins.Common.Helpers;
using Brarovo.Front.Api.Plugins.Common.Logger;
using static Brarovo.Front.Api.SolbeTia.SolbeTia;

namespace Brarovo.Front.Api.SolbeTia.LogSender.Senders.Files;

/// <summary>
/// Sender for external service.
/// </summary>
internal class ServiceLogFileSender : ServiceLogSenderBase, ILogFileSender
{
    private static readonly PluginLogger _logger = new PluginLogger(nameof(ServiceLogFileSender));

    public Task<LogSendResult> SendFilesByRequest(IEnumerable<(Func<Stream> streams, string FileName)> streams, WebSocketRequest request, GetLogFilesFromPluginRequestData requestData)
        => SendFiles(streams, request?.crmId, requestData, request?.id);

    /// <summary>
    /// Each byte array gets a factory that makes a new MemoryStream on every call. A null sequence
    /// stays null, so SendFiles throws ArgumentNullException.
    /// </summary>
    public Task<LogSendResult> SendFilesByRequest(IEnumerable<(byte[] streams, string FileName)> streams, WebSocketRequest request, GetLogFilesFromPluginRequestData requestData)
        => SendFiles(streams?.Select(x => ((Func<Stream>)(() => new MemoryStream(x.streams)), x.FileName)), request?.crmId, requestData, request?.id);

    public async Task<LogSendResult> SendFiles(IEnumerable<(Func<Stream> makeStream, string entryName)> streams, string crmId, GetLogFilesFromPluginRequestData requestData, Guid? requestId = null)
    {
        _logger.Info("Sender: " + Name);
        if (streams == null)
        {
            throw new ArgumentNullException(nameof(streams));
        }

        if (requestData == null)
        {
            throw new ArgumentNullException(nameof(requestData));
        }

        // A null serviceOptions gives a null url, which the next check turns into an
        // ArgumentException.
        string? url = requestData.serviceOptions?.url;

        if (string.IsNullOrEmpty(url))
        {
            throw new ArgumentException("Url to download log is not defined");
        }

        // get file name
        string fileName = string.Format(STRING_FORMAT_ARCHIVE_NAME, crmId, requestData.date.ToString("yyyy-MM-dd")) + ".zip";
        // get uri
        var uri = (requestId == null) ? new Uri(url) : UriHelper.CombineUri(url, requestId.Value.ToString());
        
        // create zip-archive in memory
        var memoryStream = ZipArchiveCreator.CreateStream(streams);
        
        // The archive name comes from the base format string: crmId 42 gives Logs_from_CrmId:42_,
        // then the date as yyyy-MM-dd, then .zip. A null request id leaves the URL unchanged.
        var response = await SendDataAsFileToUriAsync(memoryStream, fileName, uri).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        _logger.Info("Result: (" + response.StatusCode.ToString() + ") " + body);
        
        // Only exactly 200 counts as success. Statuses such as 201 or 204 are reported as
        // failures, with their status and body.
        return new LogSendResult(response.StatusCode == HttpStatusCode.OK, "StatusCode: " + response.StatusCode.ToString() + ". " + body);
    }

    private async Task<HttpResponseMessage> SendDataAsFileToUriAsync(Stream memoryStream, string fileName, Uri uploadUri)
    {
        _logger.Info($"Start sending log file '{fileName}' to: {uploadUri}");
        using (var httpClient = new HttpClient())
        {
            using (var formData = new MultipartFormDataContent())
            {
                var fileContent = new StreamContent(memoryStream);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // Add the file as form data
                formData.Add(fileContent, "file", fileName);

                // Send the PUT request
                var response = await httpClient.PutAsync(uploadUri, formData).ConfigureAwait(false);

                return response;
            }
        }
    }
}
