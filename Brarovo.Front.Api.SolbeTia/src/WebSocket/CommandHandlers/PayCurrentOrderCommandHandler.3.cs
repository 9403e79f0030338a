/*
 * Closes an order as paid on request. It loads the order by the request's GUID, logs the order
 * number, and runs CloseCurrentOrder with the Paid reason through the order's payment operations
 * service using the base class fallback helper. The reply reports success without reading any
 * outcome from that call.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class PayCurrentOrderCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly OrdersManager ordersManager;
        private readonly string crmId;

        private readonly PluginLogger _logger = new PluginLogger(nameof(PayCurrentOrderCommandHandler));

        public PayCurrentOrderCommandHandler(OrdersManager ordersManager, string crmId)
        {
            _logger.InfoCallerOnly($"{nameof(PayCurrentOrderCommandHandler)}.ctor");
            this.ordersManager = ordersManager;
            this.crmId = crmId;
        }
        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            _logger.InfoCallerOnly(nameof(Handle));

            var paymentOrder = ordersManager.GetById(ServiceHelpers.OperationsProvider, request.orderId);
            _logger.Info("Closing order #: " + paymentOrder.Number, nameof(Handle));

            var paymentOperationService = paymentOrder.PaymentOperationsService;

            // Both the order GUID and the order's own payment operations service are passed in.
            // The lambda only calls CloseCurrentOrder on whatever operations object the helper
            // supplies.
            TryExecuteOperationWithIOperationServiceFallback(request.orderId, paymentOperationService, 
                (operations) => operations.CloseCurrentOrder(OrderCloseReason.Paid));

            // Returned as success whenever no exception has escaped the lines above.
            return new CommandHandleResult
            {
                success = true
            };
        }
    }
}
