/*
 * Maps the pluginMethod name of each incoming socket request to a command handler. The constructor
 * reads the host restaurant and terminal group identifiers, stores the managers and builds every
 * handler once, passing most handlers the orders and sessions managers along with the CRM id.
 * GetHandler then returns the same shared instance for every request with that name, or null when
 * none is registered.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.SolbeTia.Troubles;
using Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers;
using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia.WebSocket
{
    // Creates command handlers for each pluginMethod
    public class CommandHandlerFactory
    {
        private readonly SettingsManager settingsManager;
        private readonly OrdersManager ordersManager;
        private readonly TroubleManager troubleManager;
        private readonly OrdersSessionsManager ordersSessionsManager;
        private readonly Dictionary<string, IWebSocketCommandHandler> handlers = new Dictionary<string, IWebSocketCommandHandler>();

        private static readonly PluginLogger _logger = new PluginLogger("CommandHandlerFactory");
        private readonly string organizationId;
        private readonly string terminalId;
        private readonly string crmId;
        private readonly string restaurantId;
        
        public CommandHandlerFactory(SettingsManager settingsManager, OrdersManager ordersManager, TroubleManager troubleManager, OrdersSessionsManager ordersSessionsManager)
        {
            _logger.InfoCallerOnly();

            // With no host restaurant, organizationId and crmId become null through the
            // null-conditional operator and are passed on as null; GetHostTerminalsGroup() must
            // return a value, since its Id is read directly.
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            restaurantId = RestaurantIdBuilder.Build(organizationId, terminalId, crmId);

            this.settingsManager = settingsManager;
            this.ordersManager = ordersManager;
            this.troubleManager = troubleManager;
            this.ordersSessionsManager = ordersSessionsManager;

            // Handlers are created last, after crmId and the managers are assigned, because their
            // constructors take those fields.
            InitHandlers();
        }

        private void InitHandlers()
        {
            // Keys are matched case-sensitively by the default string comparer, so a request name
            // must match exactly (GET_LOG versus getOrders); Dictionary.Add throws on a repeated
            // key, so each name may appear only once.
            handlers.Add("GET_LOG", new GetLogCommandHandler(crmId));
            handlers.Add("GET_LOG_TEXT", new GetLogTextCommandHandler(crmId));
            handlers.Add("HEALTH_CHECK", new HealthCheckCommandHandler(crmId));
            handlers.Add("getOrders", new GetOrdersCommandHandler(ordersManager, crmId));
            handlers.Add("getOrderInfo", new GetOrderInfoCommandHandler(crmId));
            handlers.Add("payOrder", new PayOrderCommandHandler(ordersManager, ordersSessionsManager, crmId));

            handlers.Add("beginPayment", new BeginPaymentCommandHandler(ordersManager, ordersSessionsManager, crmId));
            handlers.Add("cancelPayment", new CancelPaymentCommandHandler(ordersManager, ordersSessionsManager, crmId));

            // new methods for fastcheque service
            handlers.Add("getCurrentOrder", new GetCurrentOrderCommandHandler(ordersManager, ordersSessionsManager, crmId));
            handlers.Add("payCurrentOrder", new PayCurrentOrderCommandHandler(ordersManager, crmId));
            handlers.Add("getHallPlan", new GetHallPlanCommandHandler(ordersManager, crmId));
            handlers.Add("getTables", new GetTablesCommandHandler(ordersManager, crmId));
        }

        public IWebSocketCommandHandler GetHandler(WebSocketRequest request)
        {
            // A null pluginMethod makes TryGetValue throw ArgumentNullException; an unknown name
            // is logged and yields null, which callers must handle.
            if (!handlers.TryGetValue(request.pluginMethod, out var handler))
            {
                _logger.Error($"Handler for method {request.pluginMethod} not found");
                return null;
            }

            return handler;
        }
    }
}
