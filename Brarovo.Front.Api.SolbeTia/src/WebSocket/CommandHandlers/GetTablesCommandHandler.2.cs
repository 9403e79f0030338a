/*
 * Answers a websocket request for the tables of one restaurant section of the host terminal group,
 * optionally only free tables and optionally with a summary of each table's open orders. The
 * section is looked up through PluginContext.Operations, and order data comes from ordersManager.
 * A missing or unknown sectionId yields INVALID_INPUT, and any exception yields INTERNAL_ERROR.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.SolbeTia.CommonWebSocketClient;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.Helpers;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers;

public class GetTablesCommandHandler : BaseWebSocketCommandHandler
{
    private readonly string crmId;
    private readonly OrdersManager ordersManager;
    private static readonly PluginLogger _logger = new PluginLogger("GetTablesCommandHandler");

    public GetTablesCommandHandler(OrdersManager ordersManager, string crmId)
    {
        this.crmId = crmId;
        this.ordersManager = ordersManager;
    }

    public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
    {
        try
        {
            CommandHandleResult result = new CommandHandleResult();
            _logger.Info("Try to parse request data", "Handle");
            // Each flag is true only for the text "true" in any letter case; any other value or an
            // absent field gives false.
            bool includeOrdersSummary = request.data.GetValue("includeOrdersSummary")?.ToString().ToLower() == "true";
            bool onlyFree = request.data.GetValue("onlyFree")?.ToString().ToLower() == "true";
            var sectionId = request.data.GetValue("sectionId")?.ToString();
            
            if (string.IsNullOrEmpty(sectionId))
            {
                return new CommandHandleResult
                {
                    success = false,
                    description = "CrmId: " + crmId + ". SectionId is required",
                    errorCode = "INVALID_INPUT", needAnswer = true
                };
            }

            result.success = true;
            var terminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
            var rest = PluginContext.Operations.GetTerminalsGroupRestaurantSections(terminalsGroup);
            // Matching compares the text of the section Id's ToString() with the request string
            // exactly, so sectionId must be sent in that same format and letter case.
            var section = rest.FirstOrDefault(x => x.Id.ToString() == sectionId);
            if (section == null)
            {
                return new CommandHandleResult
                {
                    success = false,
                    description = "CrmId: " + crmId + ". Section not found",
                    errorCode = "INVALID_INPUT", needAnswer = true
                };
            }

            // Tables are sorted by Number, and with onlyFree a table is kept only when it has no
            // order in a status other than Closed. The query is deferred, so ordersManager is
            // consulted when result.data is enumerated rather than inside this try block.
            result.data = new
            {
                tables = section.Tables.OrderBy(t => t.Number).Where(x => !onlyFree || ordersManager.GetAllOrdersForTable(x.Id).Count(o => o.Status != Data.Orders.OrderStatus.Closed) == 0).Select(y => new
                {
                    tableId = y.Number,
                    name = y.Name,
                    id = y.Id,
                    capacity = y.SeatingCapacity,
                    orderCount = ordersManager.GetAllOrdersForTable(y.Id).Where(o => o.Status != Data.Orders.OrderStatus.Closed).Count(),
                    orders = includeOrdersSummary ? ordersManager.GetAllOrdersForTable(y.Id).Where(o => o.Status != Data.Orders.OrderStatus.Closed).Select(x => OrderConverter.ConvertToOrder(x, includeItems: false)) : null
                })
            };

            return result;
        }
        catch (Exception e)
        {
            _logger.Error("Error while handling", e, "Handle");
            return new CommandHandleResult
            {
                success = false,
                description = "CrmId: " + crmId + ". " + e.Message,
                errorCode = "INTERNAL_ERROR",
                needAnswer = true
            };
        }
    }

}
