/*
 * Handles the WebSocket command that returns the hall plan, wrapping the table list from the
 * orders manager in an object with a single tables property.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;


namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class GetHallPlanCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly OrdersManager ordersManager;
        private readonly string crmId;

        private readonly PluginLogger _logger = new PluginLogger(nameof(GetHallPlanCommandHandler));

        public GetHallPlanCommandHandler(OrdersManager ordersManager, string crmId)
        {
            _logger.InfoCallerOnly($"{nameof(GetHallPlanCommandHandler)}.ctor");
            this.ordersManager = ordersManager;
            this.crmId = crmId;
        }
        /// <summary>
        /// Not async, because the work is synchronous and the finished result is wrapped with
        /// Task.FromResult.
        /// </summary>
        public override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            _logger.InfoCallerOnly(nameof(Handle));

            // The anonymous wrapper puts the list under the name tables in the payload.
            var data = new
            {
                tables = ordersManager.GetHallTables()
            };

            return Task.FromResult(new CommandHandleResult
            {
                success = true,
                data = data
            });
        }
    }
}
