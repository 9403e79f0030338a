/*
 * Handles the WebSocket command that returns the items and totals of an order being paid. It
 * requires both a paying session for the order id and the order itself. If either is missing it
 * answers BAD_REQUEST with the same not-found message. Otherwise it builds a response with the
 * discounted sum, the order header fields and one entry per item.
 */
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SolbeTia.Extensions;
using Brarovo.Front.Api.SolbeTia.Http.Dto;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class GetCurrentOrderCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly OrdersManager ordersManager;
        private readonly OrdersSessionsManager ordersSessionsManager;

        private readonly string crmId;

        private readonly PluginLogger _logger = new PluginLogger(nameof(GetCurrentOrderCommandHandler));

        public GetCurrentOrderCommandHandler(OrdersManager ordersManager, OrdersSessionsManager ordersSessionsManager, 
            string crmId)
        {
            _logger.InfoCallerOnly($"{nameof(GetCurrentOrderCommandHandler)}.ctor");
            this.ordersManager = ordersManager;
            this.ordersSessionsManager = ordersSessionsManager;
            this.crmId = crmId;
        }
        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            _logger.InfoCallerOnly(nameof(Handle));

            // The as cast yields null both when no session exists and when the session is not an
            // OrderPayingSession, so both cases are reported as not found.
            var session = ordersSessionsManager.GetByOrderId(request.orderId) as OrderPayingSession;

            if (session == null ) 
            {
                return new CommandHandleResult
                {
                    success = false,
                    errorCode = ErrorCodes.BAD_REQUEST,
                    description = $"Order with id {request.orderId} wasn't found"
                };
            }   
            
            // The order is read through ServiceHelpers.OperationsProvider, not through the
            // session's own operation service.
            var paymentOrder = ordersManager.GetById(ServiceHelpers.OperationsProvider, request.orderId);

            if (paymentOrder == null)
            {
                return new CommandHandleResult
                {
                    success = false,
                    errorCode = ErrorCodes.BAD_REQUEST,
                    description = $"Order with id {request.orderId} wasn't found"
                };
            }

            // Sums and prices use N2 in the current culture, so 1234.5 becomes "1,234.50" under an
            // English culture; the order sum is the total after discounts, and item prices include
            // VAT. Each item's Amount is cast to int, which truncates, so 1.5 becomes 1.
            var response = new GetOrderItemsInfoResponseDto
            {
                sum = string.Format("{0:N2}",
                    ServiceHelpers.CalculateOrderWithDiscountSum(paymentOrder)),
                orderFullCode = paymentOrder.FullCode,
                terminalGroupName = ServiceHelpers.GetTerminalGroupName(ServiceHelpers.OperationsProvider, paymentOrder),
                orderNumber = paymentOrder.Number,
                orderDate = paymentOrder.Printed.UtcDateTime,
                waiterName = paymentOrder.Waiter.Name,
                orderItems = paymentOrder.Items
                .Select(x => new OrderItemDto
                {
                    uniqueOrderItemId = x.Id.ToString(),
                    name = x.Name,
                    count = (int)x.Amount,
                    price = string.Format("{0:N2}", x.PriceWithVAT)
                }).ToList()
            };

            // success is set explicitly because the result type defaults it to false.
            return new CommandHandleResult
            {
                success = true,
                data = response
            };
        }
    }
}
