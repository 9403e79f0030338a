/*
 * Handles the WebSocket command that withdraws an order. It cancels the paying session tied to the
 * order id, if one exists, and then closes the current order with reason Withdrawn. The close goes
 * through the session's operation service, falling back to the plugin-wide one.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.Orders.Operations;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class CancelPaymentCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly OrdersManager ordersManager;
        private readonly OrdersSessionsManager ordersSessionsManager;

        private readonly string crmId;

        private readonly PluginLogger _logger = new PluginLogger(nameof(CancelPaymentCommandHandler));

        public CancelPaymentCommandHandler(OrdersManager ordersManager, OrdersSessionsManager ordersSessionsManager,
            string crmId)
        {
            _logger.InfoCallerOnly($"{nameof(CancelPaymentCommandHandler)}.ctor");
            this.ordersManager = ordersManager;
            this.ordersSessionsManager = ordersSessionsManager;
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            _logger.InfoCallerOnly(nameof(Handle));

            // A missing session is not an error; the close below still runs.
            var session = ordersSessionsManager.GetByOrderId(request.orderId);

            if (session != null)
            {
                session.CancelSession();
            }

            // Prefers the operation service registered for this order's session and uses
            // PluginContext.Operations when none is registered; the base helper also retries there
            // after a remoting failure.
            var operationService = ordersSessionsManager.GetPluginOperationServiceByOrderId(request.orderId) ?? PluginContext.Operations;

            TryExecuteOperationWithIOperationServiceFallback(request.orderId, operationService,
                (operations) => operations.CloseCurrentOrder(OrderCloseReason.Withdrawn));

            // Reports success whenever the close returned without throwing.
            return new CommandHandleResult
            {
                success = true
            };
        }
    }
}
