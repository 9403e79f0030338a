/*
 * Handles a WebSocket request that puts an order on hold for payment on behalf of the external
 * system identified by crmId. The request is first reserved through
 * OrdersSessionsManager.BlockOrderByRequest, then orderId and the order status are checked, and
 * UnblockOrder releases the reservation when the order is closed or deleted. For an open order
 * with no session, it changes the order comment, stops started service items in StopOrderServices,
 * and starts OrdersSessionsManager.BlockOrder in a background task for the requested timeout. The
 * reply carries the converted order and an expiry time. EntityAlreadyInUseException becomes
 * ORDER_BLOCKED, and any other exception becomes INTERNAL_ERROR.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.Plugins.Common.Helpers;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class BeginPaymentCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(BeginPaymentCommandHandler));
        /// <summary>
        /// crmId is set once per handler instance and is used only to label response descriptions
        /// and data.
        /// </summary>
        private readonly string crmId;
        private readonly OrdersManager ordersManager;
        private readonly OrdersSessionsManager ordersSessionsManager;

        public BeginPaymentCommandHandler(OrdersManager ordersManager, OrdersSessionsManager ordersSessionsManager, string crmId)
        {
            this.crmId = crmId;
            this.ordersManager = ordersManager;
            this.ordersSessionsManager = ordersSessionsManager;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                // This runs before any input check, so even a request with a missing or malformed
                // orderId goes through BlockOrderByRequest first; when it returns false, its
                // badResp is sent back as is.
                if (!ordersSessionsManager.BlockOrderByRequest(request, crmId, out var badResp))
                    return badResp;

                var strOrderId = request.data.GetValue("orderId")?.ToString();
                // timeout is in seconds and defaults to 300 when absent; for "timeout":"60",
                // duration is 60 and the expiry below is now plus 60 s. A non-numeric value makes
                // int.Parse throw, which the general catch turns into INTERNAL_ERROR.
                var duration = int.Parse(request.data.GetValue("timeout")?.ToString() ?? "300");
                var respData = new CommandHandleResult();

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

                // TryGetOrderById yields null for an unknown id, which is answered with
                // ORDER_NOT_FOUND.
                var order = PluginContext.Operations.TryGetOrderById(orderId);

                if (order == null)
                {
                    respData.success = false;
                    respData.errorCode = "ORDER_NOT_FOUND";
                    respData.description = $"CrmId: {crmId}. No such order {orderId}";
                    return respData;
                }

                // Closed and deleted orders call UnblockOrder before replying, so the reservation
                // taken at the start does not stay on an order that cannot be paid.
                if (order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Closed)
                {
                    ordersSessionsManager.UnblockOrder(order.Id);

                    respData.success = false;
                    respData.description = $"CrmId: {crmId}. Order with id {orderId} is closed";
                    respData.errorCode = "ORDER_ALREADY_CLOSED";
                    return respData;
                }

                if (order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted)
                {
                    ordersSessionsManager.UnblockOrder(order.Id);

                    respData.success = false;
                    respData.description = $"CrmId: {crmId}. Order with id {orderId} is deleted";
                    respData.errorCode = "ORDER_DELETED";
                    return respData;
                }

                // An existing session means the order is already on hold, and the reply is
                // ORDER_ALREADY_HOLDED; unlike the status checks above, this path does not call
                // UnblockOrder.
                if (ordersSessionsManager.GetOrderSession(orderId) != null)
                {
                    respData.success = false;
                    respData.errorCode = "ORDER_ALREADY_HOLDED";
                    respData.description = $"CrmId: {crmId}. Order is already on hold";
                    return respData;
                }

                // The order is read again before and after the comment change, so
                // ChangeOrderComment and the steps after it receive a freshly fetched order rather
                // than the one from TryGetOrderById.
                order = PluginContext.Operations.GetOrderById(order.Id);
                PluginContext.Operations.ChangeOrderComment("Order editing by Lorbebex...", order, CredentialsHelper.GetCredentials());
                order = PluginContext.Operations.GetOrderById(order.Id);

                // Останавливаем все активные сервисы до блокировки заказа
                StopOrderServices(order);

                // BlockOrder runs in a task that is not awaited, so the success reply below is
                // sent before blocking finishes; a failure inside it is only logged and does not
                // change the reply.
                Task.Run(() =>
                {
                    try
                    {

                        ordersSessionsManager.BlockOrder(order, duration);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder("Error while blocking order by begin payment", order, ex);
                    }
                });

                respData.success = true;
                respData.description = $"CrmId: {crmId}. Order blocked successfully";
                // The expiry is DateTime.Now plus duration, taken when the reply is built, and the
                // order is fetched once more by orderId for conversion.
                respData.data = new { order = OrderConverter.ConvertToOrder(PluginContext.Operations.GetOrderById(orderId)), slotExpirationDateTime = DateTime.Now.AddSeconds(duration), crmId };


                return respData;
            }
            catch (EntityAlreadyInUseException ex)
            {
                _logger.Error($"Error while handling", ex);
                _logger.Error($"Order blocked");
                CommandHandleResult blockResponse;
                blockResponse =
                new CommandHandleResult()
                    {
                        success = false,
                        description = $"CrmId: {crmId}. Order blocked",
                        errorCode = "ORDER_BLOCKED"
                    };
                PluginContext.Operations.AddErrorMessage("Lorbebex - заказ заблокирован. Необходимо выйти из заказа.", "Lorbebex", null);
                return blockResponse;
            }
            catch (Exception ex)
            {
                // This description uses the crmId carried in the request, not the handler's field.
                _logger.Error($"Error while handling", ex);
                return new CommandHandleResult()
                {
                    success = false,
                    description = $"CrmId: { request.crmId}. { ex.Message}",
                    errorCode = "INTERNAL_ERROR"
                };
            }
        }

        /// <summary>
        /// Останавливает все активные сервисы заказа
        /// </summary>
        private void StopOrderServices(IOrder order)
        {
            // The outer catch only logs, so a failure while stopping services never reaches
            // Handle, and the hold still proceeds.
            try
            {
                // The order is fetched again, and only service items that are not deleted and are
                // started are taken; the list is materialised so the count and the loop use the
                // same set.
                var activeServices = PluginContext.Operations.GetOrderById(order.Id).Items
                    .OfType<IOrderServiceItem>()
                    .Where(x => !x.Deleted && x.IsStarted)
                    .ToList();

                if (!activeServices.Any())
                {
                    _logger.InfoOrder("No active services to stop", order);
                    return;
                    
                }

                _logger.InfoOrder($"Stop {activeServices.Count()} active service(s) before blocking", order);
                // Credentials are obtained once and reused for every stop call.
                var credentials = CredentialsHelper.GetCredentials();

                // Each item has its own try, so one failed stop is logged and the remaining items
                // are still stopped.
                foreach (var serviceItem in activeServices)
                {
                    try
                    {
                        _logger.InfoOrder($"Stop service item '{serviceItem.Service?.Name}' ({serviceItem.Id})", order);

                        // The callback reads the order again through the operation service it is
                        // given, so each StopService call receives the order as it stands after
                        // the previous stops.
                        TryExecuteOperationWithIOperationServiceFallback(order.Id, PluginContext.Operations, (os) =>
                        {
                            os.StopService(os.GetOrderById(order.Id), serviceItem, credentials);
                        });


                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder($"Error while stopping service item {serviceItem.Id}", order, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder($"Error while stopping order services", order, ex);
            }
        }
    }
}
