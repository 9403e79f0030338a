/*
 * Handles the WebSocket order-info command by showing a confirmation message on the terminal. It
 * returns a payload with an empty order id, empty strings, zero price and an empty details list,
 * whatever the request contains.
 */
using System;
using System.Collections.Generic;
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
    public class GetOrderInfoCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly string crmId;
        
        private readonly PluginLogger _logger = new PluginLogger(nameof(GetOrderInfoCommandHandler));
        
        public GetOrderInfoCommandHandler(string crmId)
        {
            _logger.InfoCallerOnly($"{nameof(GetOrderInfoCommandHandler)}.ctor");
            this.crmId = crmId;
        }
        public override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            _logger.InfoCallerOnly(nameof(Handle));

            var respData = new
            {
                orderId = Guid.Empty,
                identityNumber = "",
                price = decimal.Zero,
                description = "",
                details = new List<object>()
            };

            // Shows the message asking to confirm the transaction for 20000 ms, which is 20
            // seconds.
            PluginContext.Operations.AddErrorMessage("Подтвердите транзакцию", "SolbeTia", TimeSpan.FromMilliseconds(20000));

            // "%M%fff" gives the month number without padding followed by three millisecond
            // digits; for example, March at 12:00:00.045 yields "3045". The value is only logged.
            var authCode = DateTime.Now.ToString("%M%fff");
            _logger.Info($"Transaction authcode: {authCode}", nameof(Handle));

            return Task.FromResult(new CommandHandleResult
            {
                success = true,
                data = respData
            });
        }
    }
}
