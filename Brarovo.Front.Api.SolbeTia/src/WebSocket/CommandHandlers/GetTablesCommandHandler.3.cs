/*
 * Answers a table listing by reading operative orders over a date range and keeping the
 * non-deleted ones that match the requested order number. Each dine-in order becomes an anonymous
 * table object holding one bill, which holds one guest bill. The filter's orderIdentityNumber is
 * required, and the value "0" selects every order in the range instead of a single number. The
 * range comes from GetTimes, and the reply is a successful CommandHandleResult whose data has a
 * single tables list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SolbeTia.Extensions;
using Brarovo.Front.Api.SolbeTia.Http.Dto;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.Orders.Operations;


namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class GetTablesCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly OrdersManager ordersManager;
        private readonly string crmId;

        private readonly PluginLogger _logger = new PluginLogger(nameof(GetTablesCommandHandler));

        public GetTablesCommandHandler(OrdersManager ordersManager, string crmId)
        {
            _logger.InfoCallerOnly($"{nameof(GetTablesCommandHandler)}.ctor");
            this.ordersManager = ordersManager;
            this.crmId = crmId;
        }
        public override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            _logger.InfoCallerOnly(nameof(Handle));

            // Null and empty are both rejected before any order lookup, so "0" is the only way to
            // ask for all orders.
            if (string.IsNullOrEmpty(request.filter.orderIdentityNumber))
            {
                return Task.FromResult(new CommandHandleResult
                {
                    success = false,
                    errorCode = ErrorCodes.BAD_REQUES, 
                    description = $"Filter must be contain order number" 
                });
            }

            // Resolves to the start of January 1 of the current UTC year through the current local
            // time; see GetTimes.
            var (startDate, endDate) = GetTimes(request);

            var tablesOrders = ordersManager.GetOperativeOrders(
                ServiceHelpers.OperationsProvider, startDate, endDate);

            var filteredOrders = tablesOrders.Where(x => !x.IsDeleted);

            // Example: "0" keeps every non-deleted order in the range, while "42" keeps only
            // orders whose Number is exactly the string "42".
            bool isAll = request.filter.orderIdentityNumber == "0";
            var searchedOrders = filteredOrders
                .Where(x => isAll || x.Number == request.filter.orderIdentityNumber);

            var tables = new List<object>();

            // The foreach body is the single if statement. Orders of any other service type add
            // nothing and are skipped without notice.
            foreach (var searchedOrder in searchedOrders)
            if (searchedOrder.OrderType.OrderServiceType == OrderServiceType.DINE_IN)
            {
                // Every table gets exactly one guest bill, with an empty guest bill id, guest
                // number 1 and only this order in it.
                var guestBillsInfo = new[]
                {
                    new
                    {
                        guestBillId = Guid.Empty,
                        guestNumber = 1,
                        orders = new []
                        {
                            new
                            {
                                orderId = searchedOrder.Id,
                                orderNumber = searchedOrder.Number,
                                uniqueOrderId = searchedOrder.FullCode
                            }
                        },
                    }
                };

                // uniqueBillId is the first non-null visit code, or null when no visit carries
                // one.
                var billInfo = new
                {
                    uniqueBillId = searchedOrder.Visits.SelectNotNull(x => x.Code).FirstOrDefault(),
                    serviceMode = searchedOrder.OrderServiceType.ToString(),
                    deliveryServiceType = (string)null,
                    waiterInfo = new
                    {
                        waiterName = searchedOrder.ResponsibleWaiter?.Name
                    },
                    additionalInfo = new
                    {
                        printerDate = searchedOrder.Printed.DateTime,
                        creationDate = searchedOrder.Created.DateTime,
                        foodCheck = new
                        {
                            foodCheck = guestBillsInfo
                        }
                    }
                };

                // One entry is added per matching order, so two dine-in orders at the same table
                // yield two entries with the same tableId. Place and section go through
                // null-conditionals and come out null when absent.
                tables.Add(new
                {
                    tableId = searchedOrder.Table.Id,
                    tableName = searchedOrder.Table.Name,
                    placeId = searchedOrder.Table.PlaceId,
                    placeName = searchedOrder.Table.Place?.Name,
                    sectionId = searchedOrder.Table.Place?.Section?.Id,
                    sectionName = searchedOrder.Table.Place?.Section?.Name,
                    billsInfo = new[] { billInfo }
                });
            }

            // Serialized into the response as an object with a single tables property.
            var respData = new
            {
                tables
            };

            return Task.FromResult(new CommandHandleResult
            {
                success = true,
                data = respData
            });
        }

        /// <summary>
        /// Both timestamps start at zero, so the only branch taken sets them to zero again and the
        /// millisecond conversion block is skipped. Start is therefore midnight on January 1 of the
        /// current UTC year as a DateTime of unspecified kind, and end is DateTime.Now in local
        /// time.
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
            
            var date = new DateTime(DateTime.UtcNow.Year, 1, 1).ToDateTimeOffsetByBrarovoTimeZone();

            var dt1 = new DateTime(DateTime.UtcNow.Year, 1, 1); ;

            // Only when both timestamps are positive would start come from the Unix millisecond
            // value, and end would still be the current time.
            if (startTimestamp > 0 && endTimestamp > 0)
            {
                var from = DateTimeOffset.FromUnixTimeMilliseconds(startTimestamp);
                var to = DateTimeOffset.FromUnixTimeMilliseconds(endTimestamp);

                dt1 = from.DateTime;
            }

            return (dt1, DateTime.Now);
        }
    }
}
