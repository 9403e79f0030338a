/*
 * Answers a remote request for one hall section's tables. It reads two flags and a section id from
 * the request data and finds that section among the host terminal group's restaurant sections.
 * Each table is then projected with counts and, if asked, summaries of its orders from
 * OrdersManager. A missing section id and any exception caught here both become failed results
 * with needAnswer set, so the caller always gets a reply carrying the crmId.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.WebSocket;
using Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers;
using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class GetTablesCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("GetTablesCommandHandler");
        /// <summary>
        /// Put at the start of every error description so the remote side can tell which site
        /// answered.
        /// </summary>
        private readonly string crmId;
        private readonly OrdersManager ordersManager;

        public GetTablesCommandHandler(
            OrdersManager ordersManager,
            string crmId)
        {
            this.crmId = crmId;
            this.ordersManager = ordersManager;
        }

        public async override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                var result = new CommandHandleResult();
                _logger.Info("Try to parse request data", nameof(Handle));
                // Each flag is true only when its value's text, lowercased, equals "true". A JSON
                // true prints as "True" and matches, while a missing key, "1" or "yes" leaves the
                // flag false.
                var includeOrdersSummary = request.data.GetValue("includeOrdersSummary")?.ToString().ToLower() == "true";
                var onlyFree = request.data.GetValue("onlyFree")?.ToString().ToLower() == "true";
                var sectionId = request.data.GetValue("sectionId")?.ToString();
                if (string.IsNullOrEmpty(sectionId))
                {
                    return new CommandHandleResult
                    {
                        success = false,
                        description = "CrmId: " + crmId + ". " + "SectionId is required",
                        errorCode = "INVALID_INPUT",
                        needAnswer = true
                    };
                }

                result.success = true;
                var terminalGroup = PluginContext.Operations.GetHostTerminalsGroup();

                // If no section's Id text equals sectionId, the request is refused as INVALID_INPUT.
                var sections = PluginContext.Operations.GetTerminalsGroupRestaurantSections(terminalGroup);
                var section = sections.FirstOrDefault(x => x.Id.ToString() == sectionId);
                if (section == null)
                {
                    return new CommandHandleResult
                    {
                        success = false,
                        description = "CrmId: " + crmId + ". " + "Section not found",
                        errorCode = "INVALID_INPUT",
                        needAnswer = true
                    };
                }
                // The table query is deferred, so tables and orders are read when result.data is
                // enumerated after Handle returns, not inside this try.
                result.data = new
                {
                    tables = section.Tables
                        .OrderBy(t => t.Number)
                        .Where(x => (!onlyFree || ordersManager.GetAllOrdersForTable(x.Id).Where(o => o.Status != Data.Orders.OrderStatus.Closed).Count() == 0))
                        .Select(y => new
                        {
                            number = y.Number,
                            name = y.Name,
                            tableId = y.Id,
                            seats = y.SeatingCapacity,
                            isFree = ordersManager.GetAllOrdersForTable(y.Id).Where(o => o.Status != Data.Orders.OrderStatus.Closed).Count() == 0,
                            ordersSummary = includeOrdersSummary ? ordersManager.GetAllOrdersForTable(y.Id)
                                .Where(o => o.Status != Data.Orders.OrderStatus.Closed).Select(x => OrderConverter.ConvertToOrder(x)) : null,
                        })
                };

                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling", ex, nameof(Handle));
                return new CommandHandleResult
                {
                    success = false,
                    description = "CrmId: " + crmId + ". " + ex.Message,
                    errorCode = "INTERNAL_ERROR",
                    needAnswer = true
                };
            }
        }
    }
}
