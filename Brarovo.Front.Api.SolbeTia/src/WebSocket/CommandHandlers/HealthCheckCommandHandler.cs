/*
 * Answers a health check with the plugin version, the host application version and the configured
 * crmId, after first sending log files as the request asks. The two versions are read once, when
 * the handler is built, and reused on every call.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.SolbeTia.LogSender;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.WebSocket;
using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class HealthCheckCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("HealthCheckCommandHandler");
        private readonly string crmId;
        private readonly string braratroVersion;
        private readonly string pluginVersion;

        public HealthCheckCommandHandler(string crmId)
        {
            braratroVersion = PluginContext.Integration.GetApplicationVersion();
            pluginVersion = SolbeTia.FileVersion;
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                _logger.InfoCallerOnly(nameof(Handle));
                // Awaited before the reply is built, so an exception from the log upload turns the
                // whole check into INTERNAL_ERROR even though the versions are already known.
                await LogSenderProvider.SendLogFilesByRequest(request);

                return new CommandHandleResult
                {
                    success = true,
                    needAnswer = true,
                    data = new
                    {
                        pluginVersion,
                        braratroVersion,
                        crmId
                    }
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling", ex, nameof(Handle));
                // The error code appears both in the result and inside data, next to this
                // handler's crmId. The description instead takes crmId from the request.
                return new CommandHandleResult
                {
                    success = false,
                    description = "crmId: " + request.crmId + " " + ex.Message,
                    errorCode = "INTERNAL_ERROR",
                    data = new { 
                        errorCode = "INTERNAL_ERROR",
                        crmId
                    },
                    needAnswer = true
                };
            }
        }
    }
}
