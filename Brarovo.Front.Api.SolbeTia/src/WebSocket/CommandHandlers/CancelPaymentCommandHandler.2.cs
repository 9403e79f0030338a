/*
 * Handles a WebSocket request that releases a payment hold. When LorbebexPaymentProcessor is
 * waiting for payment, the handler only sets the processor's shared cancel flag and reports
 * success without reading the request. Otherwise it validates orderId, looks up the order, and
 * calls OrdersSessionsManager.UnblockOrder when a session exists. A missing session is also
 * reported as success, so repeating the request is harmless.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.SolbeTia.Extensions;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class CancelPaymentCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CancelPaymentCommandHandler));
        private readonly string crmId;
        private readonly OrdersManager ordersManager;
        private readonly OrdersSessionsManager ordersSessionsManager;

        public CancelPaymentCommandHandler(OrdersManager ordersManager, OrdersSessionsManager ordersSessionsManager, string crmId)
        {
            this.crmId = crmId;
            this.ordersManager = ordersManager;
            this.ordersSessionsManager = ordersSessionsManager;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var respData = new CommandHandleResult();

            try
            {
                // OrderPayInfo is static state shared with the payment processor. Setting cancel
                // leaves the processor to act on it, and this path never looks at orderId or the
                // session manager.
                if (LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment)
                {
                    LorbebexPaymentProcessor.OrderPayInfo.cancel = true;
                    
                    respData.success = true;
                    respData.description = $"CrmId: {crmId}. Order hold successfully cancelled";
                    respData.data = new { crmId };
                    return respData;
                }

                // request.data is null-checked here, so a request without data ends as
                // INVALID_INPUT, not as an exception.
                var strOrderId = request.data?.GetValue("orderId")?.ToString();
  

                if (string.IsNullOrEmpty(strOrderId))
                {
                    respData.success = false;
                    respData.errorCode = "INVALID_INPUT";
                    respData.description = $"CrmId: {crmId}. Missing required field 'orderId'";
                    return respData;
                }

                if (!Guid.TryParse(strOrderId, out var orderId))
                {
                    respData.success = false;
                    respData.errorCode = "INVALID_INPUT";
                    respData.description = $"CrmId: {crmId}. Invalid orderId={strOrderId}. Must be Guid";
                    return respData;
                }

                var order = PluginContext.Operations.TryGetOrderById(orderId);

                if (order == null)
                {
                    respData.success = false;
                    respData.errorCode = "ORDER_NOT_FOUND";
                    respData.description = $"CrmId: {crmId}. No such order {orderId}";
                    return respData;
                }

                // With no session there is nothing to release, and success is returned with the
                // text "already unholded".
                if (ordersSessionsManager.GetOrderSession(orderId) == null)
                {
                    respData.success = true;
                    respData.description = $"CrmId: {crmId}. Order already unholded";
                    return respData;
                }

                // The unblock uses order.Id from the fetched order, which has already been
                // confirmed to exist.
                ordersSessionsManager.UnblockOrder(order.Id);


                respData.success = true;
                respData.description = $"CrmId: {crmId}. Order successfully unholded";
                return respData;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while handling", ex);
                // Any exception from the lookups or the unblock is logged and reported as
                // INTERNAL_ERROR, with the crmId taken from the request.
                return new CommandHandleResult()
                {
                    success = false,
                    description = $"CrmId: {request.crmId}. {ex.Message}",
                    errorCode = "INTERNAL_ERROR"

                };
            }
        }
    }
}
