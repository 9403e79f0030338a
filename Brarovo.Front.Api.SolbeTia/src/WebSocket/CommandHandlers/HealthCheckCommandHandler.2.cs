/*
 * Answers a health-check request by first sending log files for that request, then replying with
 * the plugin version, the application version and the CRM id. Both versions are read once in the
 * constructor, and every reply reuses them. Any exception becomes a failed result that still asks
 * for an answer.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.SolbeTia.CommonWebSocketClient;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.LogSender;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers;

public class HealthCheckCommandHandler : BaseWebSocketCommandHandler
{
    private readonly string crmId;
    private readonly string braratroVersion;
    private readonly string pluginVersion;
    private static readonly PluginLogger _logger = new PluginLogger("HealthCheckCommandHandler");

    public HealthCheckCommandHandler(string crmId)
    {
        // Read once at construction, so a version change after this point is not reported.
        this.braratroVersion = PluginContext.Integration.GetApplicationVersion();
        this.pluginVersion = SolbeTia.FileVersion;
        this.crmId = crmId;
    }

    public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
    {
        try
        {
            _logger.InfoCallerOnly();

            // The log upload is awaited before the reply is built, so an exception from it
            // produces the INTERNAL_ERROR result instead of the version data.
            await LogSenderProvider.SendLogFilesByRequest(request);

            return new CommandHandleResult
            {
                success = true,
                needAnswer = true,
                data = new { pluginVersion, braratroVersion, crmId }
            };
        }
        catch (System.Exception e)
        {
            _logger.Error("Error while handling", e, "Handle");
            return new CommandHandleResult
            {
                success = false,
                description = "crmId: " + request.crmId + " " + e.Message,
                errorCode = "INTERNAL_ERROR",
                data = new { errorCode = "INTERNAL_ERROR", crmId }, needAnswer = true
            };
        }
    }
}
