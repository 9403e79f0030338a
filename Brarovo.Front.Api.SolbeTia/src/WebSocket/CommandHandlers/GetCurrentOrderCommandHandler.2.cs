/*
 * Returns the order currently open for payment, either on this terminal or on another terminal
 * named in the request. When station is set and differs from the host terminal, the request is
 * serialised and forwarded through CallExternalOperation, and that terminal's JSON reply is
 * deserialised into the order. Otherwise, the order comes from the current screen only when it is
 * an IOrderPayScreen and LorbebexPaymentProcessor is waiting for payment. After a successful
 * lookup, a true blockOrder flag also asks OrdersSessionsManager to block the order.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class GetCurrentOrderCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetCurrentOrderCommandHandler));
        private readonly string crmId;
        private readonly OrdersManager ordersManager;
        private readonly OrdersSessionsManager ordersSessionsManager;

        public GetCurrentOrderCommandHandler(OrdersManager ordersManager, OrdersSessionsManager ordersSessionsManager, string crmId)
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
                // ReferenceLoopHandling.Ignore stops serialisation from throwing on cyclic
                // references in the screen object, which is written to the log only.
                _logger.Info($"Current screen is {JsonConvert.SerializeObject(SolbeTia.CurrentScreen,new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                _logger.Info($"Current order data is {JsonConvert.SerializeObject(LorbebexPaymentProcessor.OrderPayInfo)}");
                // A missing data object gives rq == null and an INVALID_INPUT reply.
                var rq = request.data?.ToObject<PaymentRequest>();
                if (rq == null)
                {
                    respData.success = false;
                    respData.errorCode = "INVALID_INPUT";
                    respData.description = $"CrmId: {crmId}. Invalid request data";
                    return respData;
                }
                var hostTerminal = PluginContext.Operations.GetHostTerminal();

                // The request is forwarded only when station is given and does not equal the host
                // terminal's id; if GetHostTerminal returns null, the comparison is true, and the
                // request is forwarded too.
                if (rq.station.HasValue && hostTerminal?.Id != rq.station)
                {
                    _logger.Info($"CallExternalOperation on getCurrentOrder");
                    var operationResult = PluginContext.Operations.CallExternalOperation<string, string>(21098318, SolbeTia.ServiceName, "GetCurrentOrder", JsonConvert.SerializeObject(rq), PluginContext.Operations.GetTerminalById(rq.station.Value));
                    _logger.Info($"CallExternalOperation response: {operationResult}");

                    // An empty or null reply from the remote terminal becomes order = null instead
                    // of a deserialisation attempt.
                    respData.data = new
                    {
                        order = string.IsNullOrEmpty(operationResult) ? null : JsonConvert.DeserializeObject<Models.Order>(operationResult),
                        crmId
                    };

                }
                else
                {
                    var screen = SolbeTia.CurrentScreen as IOrderPayScreen;
                    // Without a pay screen or a pending payment, the reply is success with an
                    // empty object as the order. Because it returns here, blockOrder is not
                    // applied in this case.
                    if (screen == null || !LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment)
                    {
                        respData.success = true;
                        respData.description = $"Success";
                        respData.data = new
                        {
                            order = new object(),
                            crmId
                        };
                        return respData;
                    }

                    // The id comes from the screen's order, and the order is then fetched again
                    // before conversion.
                    var orderId = screen.Order.Id;
                    respData.data = new
                    {
                        order = OrderConverter.ConvertToOrder(PluginContext.Operations.GetOrderById(orderId)),
                        crmId
                    };
                }

                //Если в запросе есть параметр blockOrder, то пытаемся заблокировать заказ
                if (rq.blockOrder)
                    ordersSessionsManager.BlockOrderByRequest(request, crmId, out _);

                // Success is reported whatever BlockOrderByRequest returned, because its response
                // is discarded.
                respData.success = true;
                respData.description = $"Success";

                return respData;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while handling", ex);
                return new CommandHandleResult()
                {
                    success = false,
                    description = $"CrmId: {request.crmId}. {ex.Message}",
                    errorCode = "INTERNAL_ERROR"

                };
            }
        }

        private static bool IsBlockOrderRequested(WebSocketRequest request) => request.data?.GetValue("block_order")?.ToObject<bool?>() == true;
    }
}
