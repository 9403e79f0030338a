/*
 * Base class for WebSocket command handlers that adds a retry helper for order operations. Each
 * overload runs the action against the given operation service. When that call throws a
 * RemotingException, the helper logs a warning and runs the same action once more against
 * PluginContext.Operations.
 */
using System;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;



namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    public abstract class BaseWebSocketCommandHandler : IWebSocketCommandHandler
    {
        private readonly PluginLogger _logger = new PluginLogger(nameof(BaseWebSocketCommandHandler));

        public abstract Task<CommandHandleResult> Handle(WebSocketRequest request);
        protected T TryExecuteOperationWithIOperationServiceFallback<T>(Guid orderId, IOperationService operationService, Func<IOperationService, T> action)
        {
            // Only RemotingException triggers the retry. Other exceptions, and any exception from
            // the retry itself, reach the caller, so the action can execute twice.
            try
            {
                return action(operationService);
            }
            catch (RemotingException ex)
            {
                _logger.Warn($"Remoting error for order: {orderId}", ex, nameof(TryExecuteOperationWithIOperationServiceFallback));

                return action(PluginContext.Operations);
            }
        }

        /// <summary>
        /// Same fallback for actions that return no value.
        /// </summary>
        protected void TryExecuteOperationWithIOperationServiceFallback(Guid orderId, IOperationService operationService, Action<IOperationService> action)
        {
            try
            {
                action(operationService);
            }
            catch (RemotingException ex)
            {
                _logger.Warn($"Remoting error for order: {orderId}", ex, nameof(TryExecuteOperationWithIOperationServiceFallback));

                action(PluginContext.Operations);
            }
        }
    }
}
