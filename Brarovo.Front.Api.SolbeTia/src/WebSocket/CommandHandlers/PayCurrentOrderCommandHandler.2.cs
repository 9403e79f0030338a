/*
 * Pays the order shown on a payment screen with an amount sent over the websocket. When the
 * request names no station, or names this host terminal, the amount goes to
 * LorbebexPaymentProcessor.OrderPayInfo. The handler then waits until that state stops waiting and
 * reloads the order to see what is still unpaid. Otherwise it forwards the same request as JSON to
 * the named terminal through CallExternalOperation and reports the PaymentResponse that comes
 * back. Both paths report success only when the unpaid amount is zero.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.SolbeTia.CommonWebSocketClient;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.Data.Screens;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers;

public class PayCurrentOrderCommandHandler : BaseWebSocketCommandHandler
{
    private readonly string crmId;
    private readonly OrdersManager ordersManager;
    private static readonly PluginLogger _logger = new PluginLogger("PayCurrentOrderCommandHandler");

    public PayCurrentOrderCommandHandler(OrdersManager ordersManager, string crmId)
    {
        this.crmId = crmId;
        this.ordersManager = ordersManager;
    }

    public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
    {
        var result = new CommandHandleResult();
        try
        {
            // Null data yields a null request; data whose shape does not fit PaymentRequest can
            // throw during ToObject and then ends in the catch below.
            var paymentRequest = ((JToken)request.data)?.ToObject<PaymentRequest>();
            if (paymentRequest == null)
            {
                result.success = false;
                result.errorCode = "INVALID_INPUT";
                result.description = "CrmId: " + crmId + ". Invalid request data";
                return result;
            }
            
            var terminalId = PluginContext.Operations.GetHostTerminal()?.Id;
            if (paymentRequest.station is null || terminalId == paymentRequest.station)
            {
                // Local payment needs the host's current screen to be an order payment screen, and
                // that screen's order is the one being paid.
                if (SolbeTia.CurrentScreen is not IOrderPayScreen)
                {
                    result.success = false;
                    result.errorCode = "ORDER_NOT_FOUND";
                    result.description = "CrmId: " + crmId + ". The order does not exist.";
                    return result;
                }
                var currentOrderId = ((IOrderPayScreen)SolbeTia.CurrentScreen).Order.Id;
                // The amount is written only while the processor state reports that it is waiting
                // for a payment.
                if (!LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment)
                {
                    result.success = false;
                    result.errorCode = "NOT_WAIT_FOR_PAYMENT";
                    result.description = "CrmId: " + crmId + ". Order is not waiting for payment";
                    return result;
                }
                LorbebexPaymentProcessor.OrderPayInfo.paid = paymentRequest.amount;
                    
                // Polls every 100 ms, blocking this thread until wait_for_payment turns false,
                // with no upper bound on the wait; a further one-second pause follows before the
                // order is read back.
                while (LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment) 
                {
                    Thread.Sleep(100);
                }

                Thread.Sleep(1000);
                var order = PluginContext.Operations.TryGetOrderById(currentOrderId);
                if (order == null)
                {
                    result.success = false;
                    result.errorCode = "ORDER_NOT_FOUND";
                    result.description = "CrmId: " + crmId + ". The order does not exist.";
                    return result;
                }

                // Truncation drops the fraction toward zero. A ResultSum of 100.00 with 99.40
                // processed leaves 0.60, truncated to 0, so the order counts as paid; with 98.90
                // processed it leaves 1.10, truncated to 1, so it fails with PAYMENT_ERROR.
                var unPaid = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum);
                result.success = unPaid == 0;
                result.description = result.success ? "Success" : "Payment failed";
                result.errorCode = result.success ? null : "PAYMENT_ERROR";
                result.data = new PaymentResponse
                {
                    orderId = order.Id,
                    status = order.Status.ToString(),
                    paidAmount = paymentRequest.amount,
                    unPaid = unPaid,
                    crmId = crmId
                };
                return result;
            }
            else
            {
                _logger.Info($"CallExternalOperation on payCurrentOrder", "Handle");
                // The remote terminal is addressed by station, and its string reply is parsed as a
                // PaymentResponse; a null parse counts as a failed payment.
                var response = PluginContext.Operations.CallExternalOperation<string, string>(21098318, SolbeTia.ServiceName, "Pay",
                    JsonConvert.SerializeObject(paymentRequest),
                    PluginContext.Operations.GetTerminalById(paymentRequest.station.Value));
                _logger.Info($"CallExternalOperation response: {response}", "Handle");
                var paymentResponse = JsonConvert.DeserializeObject<PaymentResponse>(response);
                result.data = paymentResponse;
                result.success = paymentResponse != null && paymentResponse.unPaid == 0;
                result.description = result.success ? "Success" : "Payment failed";
                result.errorCode = result.success ? null : "PAYMENT_ERROR";
                return result;
            }

        }
        catch (System.Exception e)
        {
            _logger.Error("Error while handling", e, "Handle");
            return new CommandHandleResult
            {
                success = false, description = "CrmId: " + request.crmId + ". " + e.Message, errorCode = "INTERNAL_ERROR"
            };
        }
    }}
