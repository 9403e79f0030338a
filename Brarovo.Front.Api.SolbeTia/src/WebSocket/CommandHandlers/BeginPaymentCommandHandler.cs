/*
 * Registers a deferred payment check for an order identified by its GUID and answers the command
 * immediately. Handle rejects an empty orderId and wraps the lookup in an Action. It binds that
 * Action to a paying session from OrderPayingSession.CreateComplete and hands the session to the
 * shared OrdersSessionsManager. The result returned to the caller starts out as success and is the
 * same object the deferred action writes failure details into.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Filters;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SolbeTia.Extensions;
using Brarovo.Front.Api.SolbeTia.Http.Dto;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;


namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class BeginPaymentCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly OrdersManager ordersManager;
        private readonly OrdersSessionsManager ordersSessionsManager;
        private readonly string crmId;

        private readonly PluginLogger _logger = new PluginLogger(nameof(BeginPaymentCommandHandler));

        public BeginPaymentCommandHandler(OrdersManager ordersManager, OrdersSessionsManager ordersSessionsManager,
            string crmId)
        {
            _logger.InfoCallerOnly($"{nameof(BeginPaymentCommandHandler)}.ctor");
            this.ordersManager = ordersManager;
            this.ordersSessionsManager = ordersSessionsManager;
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            // Guid.Empty is the only value rejected here. The exception faults the returned task,
            // and the WebSocket message loop catches it and answers with INTERNAL_ERROR.
            if (request.orderId == Guid.Empty)
            {
                throw new ArgumentException("Invalid orderId", nameof(request));
            }

            // Created before the action so the lambda captures this exact object. Anything the
            // action writes later shows up on the result returned below.
            var errorResult = new CommandHandleResult();
            errorResult.success = true;
            // The request object is built only when the session invokes the action. It uses the
            // order GUID as transactionId and takes the order number and phone from pluginRequest.
            var action = new Action(() => PayWebSocketOrder(new IdentBillOpenRequest()
            {
                orderIdentityNumber = request.pluginRequest.orderIdentityNumber,
                phone = request.pluginRequest.phone,
                transactionId = request.orderId,
                transactionType = "COMPLETE_PAYMENT"
            }, errorResult, request));

            ordersSessionsManager.AddSession(
                OrderPayingSession.CreateComplete(request.orderId, action));

            return errorResult;
        }

        private void PayWebSocketOrder(IdentBillOpenRequest request, CommandHandleResult errorResult, 
            WebSocketRequest parentRequest)
        {
            // Reads operative orders filtered by the built request, then picks the one whose Id
            // equals the WebSocket order GUID. FirstOrDefault yields null when none matches.
            var orderResult = this.ordersManager.GetOperativeOrders(
                ServiceHelpers.OperationsProvider, request)
                .FirstOrDefault(x => x.Id == parentRequest.orderId);

            // A missing order and a deleted order both map to BAD_REQUES with the same
            // description.
            if (orderResult == null || orderResult.IsDeleted)
            {
                errorResult.success = false;
                errorResult.errorCode = ErrorCodes.BAD_REQUES;
                errorResult.description = $"Order with id {parentRequest.orderId} wasn't found";

                return;
            }

            // Checked only after existence, so a deleted order that is also paid reports
            // BAD_REQUES rather than ALREADY_PAID.
            if (orderResult.OrderPaymentStatus == OrderPaymentStatus.PAID)
            {
                _logger.Warn($"Already paid order: {orderResult.Number}", nameof(PayWebSocketOrder));

                errorResult.success = false;
                errorResult.errorCode = ErrorCodes.ALREADY_PAID;
                errorResult.description = $"Order with guid {parentRequest.orderId} was already paid";

                return;
            }
        }
    }
}
