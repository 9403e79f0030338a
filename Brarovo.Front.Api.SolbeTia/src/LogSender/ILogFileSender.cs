/*
 * Contract for sending named log files in answer to a WebSocket request with plugin log-file
 * request data; each overload returns a LogSendResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Brarovo.Front.Api.SolbeTia.LogSender.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;

namespace Brarovo.Front.Api.SolbeTia.LogSender
{
    internal interface ILogFileSender : ILogSender
    {
        /// <summary>
        /// Each file's content comes as a Func that yields a Stream, not as an already open stream.
        /// </summary>
        Task<LogSendResult> SendFilesByRequest(IEnumerable<(Func<Stream> streams, string FileName)> streams, WebSocketRequest request, GetLogFilesFromPluginRequestData requestData);
        
        /// <summary>
        /// Same request, but each file's content is already held in memory as a byte array.
        /// </summary>
        Task<LogSendResult> SendFilesByRequest(IEnumerable<(byte[] streams, string FileName)> streams, WebSocketRequest request, GetLogFilesFromPluginRequestData requestData);
    }
}
