/*
 * Handles the WebSocket command that lists orders for a search filter. Handle resolves a date
 * range and picks orders according to the filter's kind: by date, by identity codes or by user
 * phone. It sorts them by opening time, newest first, and maps each one to a WebSocketOrder
 * carrying its number, code, sum, paid amount, verification code and nested summary details. The
 * list is returned together with an empty error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Filters;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SolbeTia.Extensions;
using Brarovo.Front.Api.SolbeTia.Http.Dto;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.Orders.Operations;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class GetOrdersCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly OrdersManager ordersManager;
        private readonly string crmId;
        
        private readonly PluginLogger _logger = new PluginLogger(nameof(GetOrdersCommandHandler));

        public GetOrdersCommandHandler(OrdersManager ordersManager,
            string crmId)
        {
            _logger.InfoCallerOnly($"{nameof(GetOrdersCommandHandler)}.ctor");
            this.ordersManager = ordersManager;
            this.crmId = crmId;
        }

        public override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            _logger.InfoCallerOnly(nameof(Handle));

            var orders = new List<WebSocketOrder>();

            var (startDate, endDate) = GetTimes(request);

            // request.filter is dereferenced here, so it must be non-null; its kind selects the
            // search, and the same object supplies the codes or the phone.
            var ordersList = GetOperativeOrders(request.filter.kind, request.filter,
                startDate, endDate)
                .OrderByDescending(x => x.Opened);

            orders.AddRange(ordersList
                .SelectNotNull(order =>
                {
                    // This is the undiscounted order sum from CalculateOrderSum, unlike the
                    // discounted total used by GetCurrentOrderCommandHandler.
                    var ordersSum = ServiceHelpers.CalculateOrderSum(order);

                    // The paid amount is the total of the order's factual payments, shown in
                    // paymentStatus as "Paid: " followed by the number.
                    var ordersPaymentSum = ordersManager.GetOrderFactualPayments(order)
                        .Sum(x => x.Sum);

                    // payOnline takes Printed.DateTime, the clock time in the order's own offset,
                    // while the top-level orderDate uses the UTC form. summaryInfo holds exactly
                    // one entry, with the sum formatted as "0.00", so 150 becomes "150.00".
                    var orderDetails = new
                    {
                        payOnline = new OrderPayOnlineInfoDto
                        {
                            additionalFields = new AdditionalField[] { },
                            orderSum = ordersSum,
                            orderDate = order.Printed.DateTime
                        },
                        summaryInfo = new OrderSummaryInfoDto[]
                {
                    new OrderSummaryInfoDto{orderFullCode = order.FullCode,
                        orderSum = ordersSum.ToString("0.00"),
                        terminalGroupName = ServiceHelpers.GetTerminalGroupName(ServiceHelpers.OperationsProvider, order),
                        orderId = order.Id
                    }
                }
                    };

                    // serviceMode comes from order.OrderServiceType, while itemType groups
                    // order.OrderType.OrderServiceType into DELIVERY or OTHER.
                    return new WebSocketOrder
                    {
                        orderNumber = order.Number,
                        orderCode = order.FullCode,
                        orderDate = order.Printed.UtcDateTime,
                        orderId = order.Id,
                        orderSum = ordersSum,
                        itemType = GetItemType(order),
                        serviceMode = order.OrderServiceType.ToString(),
                        paymentStatus = $"Оплачено: {ordersPaymentSum}",
                        paymentComment = ordersManager.GetOrderVerificationCode(order),
                        additionalInfo = orderDetails
                    };
                }));


            // errorMessage is always empty; when no orders match, the result is an empty orders
            // list with success true.
            var data = new
            {
                orders = orders,
                errorMessage = ""
            };

            return Task.FromResult(new CommandHandleResult
            {
                success = true,
                data = data
            });
        }

        /// <summary>
        /// A bound given alone is paired with a partner one millisecond away; for example, a start
        /// of 5000 with no end gets an end of 5001. Both bounds must be positive to replace the
        /// defaults. Here both timestamps start at zero, so the zero branch applies and both
        /// returned dates are the current local date.
        /// </summary>
        private (DateTime start, DateTime end) GetTimes(WebSocketRequest request)
        {
            var startTimestamp = 0;
            var endTimestamp = 0;

            if (startTimestamp > 0 && endTimestamp == 0)
            {
                endTimestamp = startTimestamp + 1;
            }
            else if (startTimestamp == 0 && endTimestamp > 0)
            {
                startTimestamp = endTimestamp - 1;
            }
            else if (startTimestamp == 0 && endTimestamp == 0)
            {
                startTimestamp = endTimestamp = 0;
            }

            var dt1 = DateTimeExtensions.GetCurrentLocalDate();
            var dt2 = DateTimeExtensions.GetCurrentLocalDate();

            if (startTimestamp > 0 && endTimestamp > 0)
            {
                // Unix milliseconds are converted, and only the DateTime part of each offset value
                // is kept.
                var from = DateTimeOffset.FromUnixTimeMilliseconds(startTimestamp);
                var to = DateTimeOffset.FromUnixTimeMilliseconds(endTimestamp);

                dt1 = from.DateTime;
                dt2 = to.DateTime;
            }

            return (dt1, dt2);
        }
        /// <summary>
        /// Search kinds not listed here fall through and return an empty list.
        /// </summary>
        private List<IOrder> GetOperativeOrders(SearchKind searchKind, GetOrdersRequestParamsDto searchParams,
            DateTime startDate, DateTime endDate)
        {
            var orders = new List<IOrder>();

            switch (searchKind)
            {
                case SearchKind.ByDate:
                    orders.AddRange(ordersManager
                        .GetOperativeOrders(ServiceHelpers.OperationsProvider, startDate, endDate));

                    break;
                case SearchKind.ByOrderIdentityNumbers:

                    // Codes with no matching order are skipped, and a code listed twice adds its
                    // order twice.
                    foreach (var identityNumber in searchParams.orderIdentityNumbers)
                    {
                        var order = ordersManager.GetByCode(ServiceHelpers.OperationsProvider, identityNumber);

                        if (order != null)
                            orders.Add(order);
                    }

                    break;

                case SearchKind.ByUserPhone:
                    // The phone search still applies the date range.
                    orders.AddRange(ordersManager.GetOperativeOrders(ServiceHelpers.OperationsProvider,
                        startDate, endDate, searchParams.userPhone));
                    break;
            }

            return orders;
        }
        /// <summary>
        /// All three delivery service types map to DELIVERY, and every other type maps to OTHER.
        /// </summary>
        private static string GetItemType(IOrder order)
        {
            switch (order.OrderType.OrderServiceType)
            {
                case OrderServiceType.DELIVERY_BY_COURIER:
                case OrderServiceType.DELIVERY_PICK_UP:
                case OrderServiceType.DELIVERY_BY_CLIENT:
                    return "DELIVERY";
                default:
                    return "OTHER";
            }
        }
    }
}
