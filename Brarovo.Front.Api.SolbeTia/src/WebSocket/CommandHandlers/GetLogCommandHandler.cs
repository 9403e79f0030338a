/*
 * Handles a WebSocket request by awaiting LogSenderProvider.SendLogFilesByRequest and turning its
 * outcome into a CommandHandleResult. The only per-instance state is crmId, which appears only in
 * the failure description.
 */
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.LogSender;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class GetLogCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetLogCommandHandler));
        private readonly string crmId;
        public GetLogCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                _logger.InfoCallerOnly();

                // Any exception from this await is caught below, so Handle reports failure through
                // its result instead of throwing.
                await LogSenderProvider.SendLogFilesByRequest(request);

                return new CommandHandleResult
                {
                    success = true,
                    needAnswer = true
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while handling", ex);
                // Like success, failure keeps needAnswer true. The description prefixes the
                // exception message with crmId, for example "CrmId: 42. timeout".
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
