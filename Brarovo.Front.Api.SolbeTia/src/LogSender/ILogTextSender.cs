/*
 * Contract for sending log text in answer to a WebSocket request with plugin log-text request
 * data, returning a LogSendResult.
 */
using System.IO;
using System.Threading.Tasks;
using Brarovo.Front.Api.SolbeTia.LogSender.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;

namespace Brarovo.Front.Api.SolbeTia.LogSender
{
    internal interface ILogTextSender : ILogSender
    {
        Task<LogSendResult> SendTextByRequest(string text, WebSocketRequest request, GetLogTextFromPluginRequestData requestData);

        /// <summary>
        /// Overload taking the text already written into a MemoryStream rather than as a string.
        /// </summary>
        Task<LogSendResult> SendTextByRequest(MemoryStream text, WebSocketRequest request, GetLogTextFromPluginRequestData requestData);
    }
}
