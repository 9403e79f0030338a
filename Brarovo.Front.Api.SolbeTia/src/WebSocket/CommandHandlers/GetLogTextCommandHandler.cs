/*
 * Handles a WebSocket request by awaiting LogSenderProvider.SendLogTextByRequest and reporting the
 * outcome as a CommandHandleResult. A constructor-supplied crmId is kept only to label errors.
 */
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.LogSender;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class GetLogTextCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetLogTextCommandHandler));
        private readonly string crmId;
        public GetLogTextCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                _logger.InfoCallerOnly();

                // Exceptions raised here, or by the logging call above, end in the catch branch
                // rather than reaching the caller.
                await LogSenderProvider.SendLogTextByRequest(request);

                return new CommandHandleResult
                {
                    success = true,
                    needAnswer = true
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while handling", ex);
                // Both branches set needAnswer true. On failure, errorCode is the fixed
                // "INTERNAL_ERROR", and the description is "CrmId: {crmId}. " followed by the
                // exception message.
                return new CommandHandleResult()
                {
                    success = false,
                    description = $"CrmId: {crmId}. {ex.Message}",
                    errorCode = "INTERNAL_ERROR",
                    needAnswer = true
                };
            }
        }
    }
}
