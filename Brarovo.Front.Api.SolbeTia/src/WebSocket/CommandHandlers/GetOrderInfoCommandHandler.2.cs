/*
 * Returns a single order converted by OrderConverter for a given orderId. The id must be present
 * and parse as a Guid; the order is looked up with TryGetOrderById to answer ORDER_NOT_FOUND, then
 * read with GetOrderById for conversion. Exceptions, including one from a request with no data
 * object, become INTERNAL_ERROR with needAnswer set.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public class GetOrderInfoCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetOrderInfoCommandHandler));
        private readonly string crmId;
        public GetOrderInfoCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                var respData = new CommandHandleResult();
                _logger.Info($"Try to parse request data");

                // request.data is used without a null check, so a request with no data throws here
                // and is answered by the catch.
                var strOrderId = request.data.GetValue("orderId")?.ToString();

                _logger.Info($"Checking values");

                Guid orderId = Guid.Empty;
                // Both a missing value and a non-Guid string give the same INVALID_INPUT reply.
                // For "orderId":"abc", TryParse fails, and the description echoes abc.
                if (string.IsNullOrEmpty(strOrderId) || !Guid.TryParse(strOrderId, out orderId))
                {
                    respData.success = false;
                    respData.errorCode = "INVALID_INPUT";
                    respData.description = $"CrmId: {crmId}. Invalid format orderId={strOrderId}. It must be Guid";
                    return respData;
                }
                else if (orderId != Guid.Empty)
                {
                    _logger.Info($"Get order by id");
                    // The result is held as object because only its null check matters; the order
                    // is read again below for conversion.
                    object value = PluginContext.Operations.TryGetOrderById(orderId);
                    _logger.Info($"Get order by id done");

                    if (value == null)
                    {

                        respData.success = false;
                        respData.errorCode = "ORDER_NOT_FOUND";
                        respData.description = $"CrmId: {crmId}. The order with ID={orderId} does not exists";
                        return respData;
                    }
                }

                respData.success = true;
                respData.description = $"Success";
                // The reply holds only the converted order, without the crmId that other handlers
                // add to their data.
                respData.data = new { order = OrderConverter.ConvertToOrder(PluginContext.Operations.GetOrderById(orderId)) };

                return respData;

            }
            catch (Exception ex)
            {
                _logger.Error($"Error while handling", ex);
                // The crmId in this description is the handler's own field, not the one in the
                // request.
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
