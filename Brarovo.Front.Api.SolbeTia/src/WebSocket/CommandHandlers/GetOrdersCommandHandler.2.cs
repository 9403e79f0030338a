/*
 * Answers a websocket request for a table's orders. It reads tableId, includeItems and a status
 * list from request.data and checks the table against ordersManager. It then filters that table's
 * orders by status and returns them converted through OrderConverter. Validation failures come
 * back as unsuccessful results with an error code, and any exception is logged and returned as
 * INTERNAL_ERROR with needAnswer set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.Helpers;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers;

public class GetOrdersCommandHandler : BaseWebSocketCommandHandler
{
    private readonly string crmId;
    private readonly OrdersManager ordersManager;
    private static readonly PluginLogger _logger = new PluginLogger("GetOrdersCommandHandler");

    public GetOrdersCommandHandler(OrdersManager ordersManager, string crmId)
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

            var tableId = request.data?.GetValue("tableId")?.ToString();
            // Only the text "true", in any letter case, turns items on; a missing field, missing
            // data or any other value gives false.
            var includeItems = request.data?.GetValue("includeItems")?.ToString().ToLower() == "true";

            _logger.Info($"Checking values", "Handle");
            var tableGuid = Guid.Empty;
            // Each status entry is mapped by its text, and an unrecognized value such as "paid"
            // becomes New rather than being rejected. The list stays null when no status field is
            // sent, which the filter below treats differently from an empty list.
            var statusesString = request.data?.GetValue("status")?.ToList().Select(x => x.ToString() switch
            {
                "new" => OrderStatus.New,
                "bill" => OrderStatus.Bill,
                "deleted" => OrderStatus.Deleted,
                "closed" => OrderStatus.Closed,
                _ => OrderStatus.New
            });

            if (!string.IsNullOrEmpty(tableId))
            {
                if (!Guid.TryParse(tableId, out tableGuid))
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = $"CrmId: {crmId}. invalid tableId={tableId}. It must be Guid";
                    return result;
                }
            }

            // An absent tableId leaves tableGuid empty, so the existence check is skipped and
            // GetAllOrdersForTable is called with Guid.Empty.
            if (tableGuid != Guid.Empty && !ordersManager.Tables.Contains(tableGuid))
            {
                result.success = false;
                result.errorCode = "TABLE_NOT_FOUND";
                result.description = $"CrmId: {crmId}. The table with ID={tableGuid} does not exists";
                return result;
            }

            _logger.Info($"Get orders by tableId: {tableGuid}", "Handle");
            var allOrdersForTable = ordersManager.GetAllOrdersForTable(tableGuid);
            // Up to five orders are logged as full JSON, with reference loops ignored so cyclic
            // object graphs can be serialized; larger sets are logged only as "#number (id)"
            // pairs.
            if (allOrdersForTable?.Count > 5)
            {
                _logger.Info($"Orders: {allOrdersForTable.Count} ({string.Join(", ", allOrdersForTable.Select(o => $"#{o.Number} ({o.Id})"))})", "Handle");
            }
            else
            {
                _logger.Info($"All orders:\r\n{ JsonConvert.SerializeObject(allOrdersForTable, new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                })}", "Handle");
            }
            var orders = allOrdersForTable.Where(x =>
            {
                // Without a status filter only Closed orders are returned; with one, an order is
                // kept when its status is in the mapped list, so ["new","bill"] keeps New and Bill
                // orders and an empty list keeps none.
                if (statusesString == null)
                {
                    return x.Status == OrderStatus.Closed;
                }
                else
                {
                    return statusesString.Contains(x.Status);
                }
            }).ToList();
            _logger.Info($"Get orders by tableId: {tableGuid} done", "Handle");

            result.success = true;
            result.description = "Success";
            // The Select is deferred, so ConvertToOrder runs when result.data is enumerated, not
            // inside this try block.
            result.data = new { orders = orders.Select(x => OrderConverter.ConvertToOrder(x, includeItems: includeItems)) };

            return result;
        }
        catch (Exception e)
        {
            _logger.Error("Error while handling", e, "Handle");
            return new CommandHandleResult
            {
                success = false, description = "CrmId: " + crmId + ". " + e.Message, 
                errorCode = "INTERNAL_ERROR", needAnswer = true
            };
        }
    }
}
