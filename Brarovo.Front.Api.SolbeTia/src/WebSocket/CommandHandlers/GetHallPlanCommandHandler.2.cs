/*
 * Describes the restaurant sections of the terminal group this plugin runs on, optionally with
 * each section's tables. Each table is reported with its number, name, id, seats and a free flag
 * derived from the orders OrdersManager finds for it. The result is a LINQ projection assigned to
 * respData.data.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class GetHallPlanCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetHallPlanCommandHandler));
        private readonly string crmId;
        private readonly OrdersManager ordersManager;
        public GetHallPlanCommandHandler(OrdersManager ordersManager, string crmId)
        {
            this.crmId = crmId;
            this.ordersManager = ordersManager;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                var respData = new CommandHandleResult();
                _logger.Info($"Try to parse request data");

                // Only a value whose text is "true" in any case turns tables on. A JSON true gives
                // "True", which becomes "true"; a missing key yields null and false. request.data
                // is not null-checked, so an absent data object ends in the catch.
                var includeTables = request.data.GetValue("includeTables")?.ToString().ToLower() == "true";

                respData.success = true;

                var terminalGroup = PluginContext.Operations.GetHostTerminalsGroup(); // Determines the node of terminals where the current plugin is running

                var sectionInfo = PluginContext.Operations.GetTerminalsGroupRestaurantSections(terminalGroup);

                // Select is deferred, so sections, tables and isFree are computed only when the
                // caller enumerates respData.data, not inside this try. Tables are ordered by
                // Number. A table is free when no order returned for it has a status other than
                // Closed, and a table with no orders at all counts as free.
                respData.data = new
                {
                    sections = sectionInfo.Select(x=> new 
                    { 
                        id = x.Id,
                        type = x.DefaultOrderType?.ToString(),
                        name = x.Name,
                        tables = includeTables ? x.Tables.OrderBy(t=>t.Number).Select(y => new
                        {
                            number = y.Number,
                            name = y.Name,
                            id = y.Id,
                            seats = y.SeatingCapacity,
                            isFree = ordersManager.GetAllOrdersForTable(y.Id)
                            .Where(o => o.Status != OrderStatus.Closed).Count() == 0
                        }) : null
                    })
                };
                
                return respData;

            }
            catch (Exception ex)
            {
                _logger.Error($"Error while handling", ex);
                // needAnswer is set on this error reply, while the success reply leaves it at its
                // default.
                return new CommandHandleResult()
                {
                    success = false,
                    description = $"CrmId: {crmId}. {ex.Message}",
                    errorCode = "INTERNAL_ERROR",
                    needAnswer = true
                };
            }
        }
    }
}
