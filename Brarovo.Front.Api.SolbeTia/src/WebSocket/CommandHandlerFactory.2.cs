/*
 * Builds one handler object per supported WebSocket command when constructed, then returns the
 * matching object for each incoming request by its pluginMethod string. The constructor reads the
 * host restaurant and terminal group identifiers and passes the CRM identifier and the shared
 * order managers into the handlers. Each handler is therefore created once and reused for every
 * request. An unknown method is logged as an error and yields null, which the caller must handle.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.SolbeTia.Troubles;
using Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers;

namespace Brarovo.Front.Api.SolbeTia.WebSocket
{
    public class CommandHandlerFactory
    {
        static readonly PluginLogger _logger = new PluginLogger(nameof(CommandHandlerFactory));
        /// <summary>
        /// Keys use the default case-sensitive string comparer. "getOrders" matches but "GETORDERS"
        /// does not, and the mix of upper-snake and camel-case keys must match the request exactly.
        /// </summary>
        private Dictionary<string, IWebSocketCommandHandler> handlers = new Dictionary<string, IWebSocketCommandHandler>();
        private readonly SettingsManager settingsManager;
        private readonly OrdersManager ordersManager;
        private readonly TroubleManager troubleManager;
        private readonly OrdersSessionsManager ordersSessionsManager;

        private readonly string organizationId;
        private readonly string terminalId;
        private readonly string crmId;
        private readonly string restaurantId;

        public CommandHandlerFactory(SettingsManager settingsManager, OrdersManager ordersManager, TroubleManager troubleManager,
            OrdersSessionsManager ordersSessionsManager)
        {
            _logger.InfoCallerOnly(".ctor");

            // The null-conditional on GetHostRestaurant leaves organizationId and crmId null when
            // the host reports no restaurant. The terminal group call has no such guard.
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            restaurantId = Helpers.RestaurantIdBuilder.Build(organizationId, terminalId, crmId);

            this.settingsManager = settingsManager;
            this.ordersManager = ordersManager;
            this.troubleManager = troubleManager;
            this.ordersSessionsManager = ordersSessionsManager;

            // Must run after the fields above are assigned, because each handler captures crmId
            // and the managers when it is constructed.
            InitHandlers();
        }

        private void InitHandlers()
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so each command name may
            // appear only once in this list.
            handlers.Add("GET_LOG", new WebSocket.CommandHandlers.GetLogCommandHandler(crmId));
            handlers.Add("GET_LOG_TEXT", new WebSocket.CommandHandlers.GetLogTextCommandHandler(crmId));
            handlers.Add("HEALTH_CHECK", new WebSocket.CommandHandlers.HealthCheckCommandHandler(crmId));
            handlers.Add("getOrders", new WebSocket.CommandHandlers.GetOrdersCommandHandler(ordersManager, crmId));
            handlers.Add("getOrderInfo", new WebSocket.CommandHandlers.GetOrderInfoCommandHandler(crmId));
            handlers.Add("payOrder", new WebSocket.CommandHandlers.PayOrderCommandHandler(ordersManager, ordersSessionsManager, crmId));
            handlers.Add("beginPayment", new WebSocket.CommandHandlers.BeginPaymentCommandHandler(ordersManager, ordersSessionsManager, crmId));
            handlers.Add("cancelPayment", new WebSocket.CommandHandlers.CancelPaymentCommandHandler(ordersManager, ordersSessionsManager, crmId));
            handlers.Add("getCurrentOrder", new WebSocket.CommandHandlers.GetCurrentOrderCommandHandler(ordersManager, ordersSessionsManager, crmId));
            handlers.Add("payCurrentOrder", new WebSocket.CommandHandlers.PayCurrentOrderCommandHandler(ordersManager, crmId));
            handlers.Add("getHallPlan", new WebSocket.CommandHandlers.GetHallPlanCommandHandler(ordersManager, crmId));
            handlers.Add("getTables", new WebSocket.CommandHandlers.GetTablesCommandHandler(ordersManager, crmId));
        }

        /// <summary>
        /// Returns a shared handler object, so handlers must not carry per-request state from one
        /// call to the next. A null pluginMethod makes TryGetValue throw ArgumentNullException
        /// instead of returning null.
        /// </summary>
        public IWebSocketCommandHandler GetHandler(WebSocketRequest request)
        {
            if (!handlers.TryGetValue(request.pluginMethod, out var handler))
            {
                _logger.Error($"Handler for method {request.pluginMethod} not found", null, nameof(GetHandler));
                return null;
            }

            return handler;
        }

    }
}
