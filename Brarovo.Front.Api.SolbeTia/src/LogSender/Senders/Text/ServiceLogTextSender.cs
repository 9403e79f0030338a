/*
 * Sends log text as the raw body of an HTTP POST to the request data's URL, with the request id
 * appended as a path segment. The string and request overloads funnel into the Guid overload. The
 * result is a success only on status 200 and carries the response body.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Brarovo.Front.Api.SolbeTia.Http;
using System.Text;
using Brarovo.Front.Api.SolbeTia.LogSender.Helpers;
using Brarovo.Front.Api.SolbeTia.LogSender.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;

using static Brarovo.Front.Api.SolbeTia.SolbeTia;

namespace Brarovo.Front.Api.SolbeTia.LogSender.Senders.Text;

/// <summary>
/// Sender for external service.
/// </summary>
internal class ServiceLogTextSender : ServiceLogSenderBase, ILogTextSender
{
    /// <summary>
    /// Null text becomes an empty stream, which ends up as a "No data to send" result.
    /// </summary>
    public Task<LogSendResult> SendTextByRequest(string text, WebSocketRequest request, GetLogTextFromPluginRequestData requestData)
        => SendTextByRequest(new MemoryStream(Encoding.UTF8.GetBytes(text ?? string.Empty)), request, requestData);

    /// <summary>
    /// A null request throws here because its id is needed to build the URL.
    /// </summary>
    public Task<LogSendResult> SendTextByRequest(MemoryStream stream, WebSocketRequest request, GetLogTextFromPluginRequestData requestData)
        => SendTextByRequest(stream, (request ?? throw new ArgumentNullException(nameof(request))).id, requestData);

    public async Task<LogSendResult> SendTextByRequest(MemoryStream stream, Guid requestId, GetLogTextFromPluginRequestData requestData)
    {
        if (requestData == null)
        {
            throw new ArgumentNullException(nameof(requestData));
        }

        // Empty input is returned as a failed result rather than thrown. It is checked before the
        // URL, so an empty stream never raises the URL error.
        if (stream == null || stream.Length == 0)
        {
            return new LogSendResult(false, "No data to send");
        }

        var url = requestData.url;

        if (string.IsNullOrEmpty(url))
        {
            throw new ArgumentException("Url to download log is not defined");
        }

        var uri = UriHelper.CombineUri(url, requestId.ToString());

        var response = await UploadTextToUriAsync(stream, uri).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        return new LogSendResult(response.StatusCode == HttpStatusCode.OK, responseBody);
    }
    
    private async Task<HttpResponseMessage> UploadTextToUriAsync(MemoryStream data, Uri uploadUri)
    {
        // No content type is set on the body, and the client is disposed once the response
        // arrives.
        using (var httpClient = new HttpClient())
        {
            var content = new StreamContent(data);

            var response = await httpClient.PostAsync(uploadUri, content).ConfigureAwait(false);
            return response;
        }
    }

}
