/*
 * Settles the order on the current payment screen for a remote request, or passes the request on
 * to another terminal. With no station, or the host's own, it checks that an order pay screen is
 * open and that the amount matches what is still owed. It then writes the amount into
 * LorbebexPaymentProcessor's shared OrderPayInfo and waits until wait_for_payment turns false
 * before reading the order back. Any other station gets the serialized request through
 * CallExternalOperation, and that terminal's JSON reply becomes the result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.WebSocket;
using Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers;
using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class PayCurrentOrderCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("PayCurrentOrderCommandHandler");
        private readonly string crmId;
        private readonly OrdersManager ordersManager;

        public PayCurrentOrderCommandHandler(
            OrdersManager ordersManager,
            string crmId)
        {
            this.crmId = crmId;
            this.ordersManager = ordersManager;
        }

        public async override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            try
            {
                // Null data yields a null request and INVALID_INPUT. Data that is not a JToken
                // throws on the cast and ends in the catch.
                var paymentReq = ((JToken)request.data)?.ToObject<PaymentRequest>();
                if (paymentReq == null)
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = "CrmId: " + crmId + ". " + "Invalid request data";
                    return result;
                }

                var hostTerminal = PluginContext.Operations.GetHostTerminal();
                // A null station means this terminal, as does a station equal to the host's Id;
                // anything else is forwarded.
                if (paymentReq.station == null || hostTerminal?.Id == paymentReq.station)
                {
                    // Only an order pay screen counts; any other screen, or none, is reported as
                    // ORDER_NOT_FOUND.
                    var screen = SolbeTia.CurrentScreen as IOrderPayScreen;
                    if (screen == null)
                    {
                        result.success = false;
                        result.errorCode = "ORDER_NOT_FOUND";
                        result.description = "CrmId: " + crmId + ". " + "The order does not exist.";
                        return result;
                    }

                    // delta is what remains owed. With ResultSum 1000 and 400 already processed,
                    // delta is 600: an amount of 600.5 passes, while 602 gives SUM_MISMATCH.
                    var delta = screen.Order.ResultSum - screen.Order.ProcessedPaymentsSum;
                    if (Math.Abs(paymentReq.amount - delta) > 1)
                    {
                        result.success = false;
                        result.errorCode = "SUM_MISMATCH";
                        result.description = $"CrmId: {crmId}. Sum {paymentReq.amount} does not match order total {delta}";
                        return result;
                    }

                    // Nothing is written to the shared state unless the processor is already
                    // waiting for a payment.
                    if (!LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment)
                    {
                        result.success = false;
                        result.errorCode = "NOT_WAIT_FOR_PAYMENT";
                        result.description = "CrmId: " + crmId + ". " + "Order is not waiting for payment";
                        return result;
                    }
                    else
                    {
                        // The id is taken before the hand-off so the order is looked up afresh
                        // afterwards rather than through the screen.
                        var orderId = screen.Order.Id;
                        LorbebexPaymentProcessor.OrderPayInfo.paid = paymentReq.amount;
                        // Polls every 100 ms and blocks the calling thread. There is no time
                        // limit, so it returns only once wait_for_payment is false, and a further
                        // second passes before the order is read.
                        while (LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment)
                        {
                            Thread.Sleep(100);
                        }
                        Thread.Sleep(1000);

                        // If the order can no longer be found by its id, the result is
                        // ORDER_NOT_FOUND.
                        var order = PluginContext.Operations.TryGetOrderById(orderId);
                        if (order == null)
                        {
                            result.success = false;
                            result.errorCode = "ORDER_NOT_FOUND";
                            result.description = "CrmId: " + crmId + ". " + "The order does not exist.";
                            return result;
                        }

                        // Truncation drops the fraction: 0.75 left gives 0 and success, while 1.2
                        // left gives 1 and failure, with unPaid reported as 1.
                        delta = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum);
                        result.success = delta == 0;
                        result.description = result.success ? "Success" : "Payment failed";
                        result.errorCode = result.success ? null : "PAYMENT_ERROR";
                        result.data = new PaymentResponse
                        {
                            orderId = order.Id,
                            status = order.Status.ToString(),
                            paidAmount = paymentReq.amount,
                            unPaid = delta,
                            crmId = crmId
                        };
                        return result;
                    }
                }
                else
                {
                    _logger.Info("CallExternalOperation on payCurrentOrder", nameof(Handle));
                    // Sends the request JSON as the "Pay" operation of this plugin's service to
                    // the terminal whose Id is the station. The string reply is read as a
                    // PaymentResponse.
                    var response = PluginContext.Operations.CallExternalOperation<string, string>
                        (SolbeTia.MODULE_ID, SolbeTia.ServiceName, "Pay",
                        JsonConvert.SerializeObject(paymentReq), PluginContext.Operations.GetTerminalById(paymentReq.station.Value));
                    _logger.Info("CallExternalOperation response: " + response, nameof(Handle));
                    var paymentResp = JsonConvert.DeserializeObject<PaymentResponse>(response);
                    result.data = paymentResp;
                    // Success needs a non-null reply whose unPaid is exactly 0; anything else
                    // reports PAYMENT_ERROR with the remote data kept.
                    result.success = paymentResp != null && paymentResp.unPaid == 0;
                    result.description = result.success ? "Success" : "Payment failed";
                    result.errorCode = result.success ? null : "PAYMENT_ERROR";
                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling", ex, nameof(Handle));
                return new CommandHandleResult
                {
                    success = false,
                    description = "CrmId: " + request.crmId + ". " + ex.Message,
                    errorCode = "INTERNAL_ERROR"
                };
            }
        }
    }
}
