/*
 * Decides which order the customer-facing screen shows, and whether it is in completed, payment or
 * waiting mode, each time an order changes. It reads and writes the shared ScreenStateManager
 * fields directly and ends most paths with UpdateCustomerScreenOrder. All of this work runs under
 * the manager's _screenStateSync lock. Checks run in a fixed priority order: a pending payment
 * close, echoes of a completed order, a recovery switch, closed-order detection, and then the main
 * update path. That path filters by terminal, delivery status and the external-data hide/show
 * settings. In API mode, orders are matched by the terminal that last changed them rather than by
 * the current order id.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.DigitalSignage.Services;
using Brarovo.Front.Api.DigitalSignage.Settings;

namespace Brarovo.Front.Api.DigitalSignage.Services.Observers
{
    internal sealed class OrderChangedObserver : IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Shared screen state; its fields are read and assigned directly, so every change here is
        /// visible to the other observers that use the same manager.
        /// </summary>
        private readonly ScreenStateManager _stateManager;

        public OrderChangedObserver(ScreenStateManager state)
        {
            _stateManager = state ?? throw new ArgumentNullException(nameof(state));
        }

        public void OnNext(EntityChangedEventArgs<IOrder> args)
        {
            // Read outside the lock from the TerminalMode setting, which must equal "API_mode"
            // exactly; it switches matching from the current order id to the last-changing
            // terminal.
            var isApiMode = _stateManager._appSettings.TerminalMode == "API_mode";

            // Serializes this handler with any other code that locks the same object, so the
            // screen flags below are never seen half-updated.
            lock (_stateManager._screenStateSync)
            {
                SettingsService.TryLogPerformance("OnOrderChanged");

                var changedOrder = args.Entity;

                PluginContext.Log.Info($"OnOrderChanged - EventType: {args.EventType}, OrderId: {changedOrder.Id}, " +
                                       $"isFastFood : {changedOrder.IsFastFoodOrder}, Number : {changedOrder.Number} status: {changedOrder.Status}, {_stateManager.lastOrderId}");

                // The full order is dumped only when performance logging is on; ignoring reference
                // loops stops the serializer from throwing on cyclic order graphs.
                if (_stateManager._logPerformance)
                    PluginContext.Log.Info(JsonConvert.SerializeObject(changedOrder, Formatting.None,
                        new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

                if (_stateManager.pendingPaymentCloseOrderId.HasValue && changedOrder.Id == _stateManager.pendingPaymentCloseOrderId.Value)
                {
                    // Any() is required because All() on an empty payment list is true; without
                    // it, a billed order with no payments would count as paid.
                    var isPendingOrderClosed = changedOrder.BillTime.HasValue &&
                                        changedOrder.Payments.Any() &&
                                        changedOrder.Payments.All(x => x.Status == PaymentStatus.Processed) &&
                                        (changedOrder.Status == OrderStatus.Closed || changedOrder.Status == OrderStatus.Bill);

                    if (isPendingOrderClosed)
                    {
                        PluginContext.Log.Info($"OnOrderChanged pending close captured for order {changedOrder.Number} ({changedOrder.Status}). Show completed screen.");

                        // Switches to the completed screen and stores the order id both as the
                        // completed order and as the transition guard, which later blocks the main
                        // update path at the guard check. Clearing the pending id and returning
                        // skips every later rule for this event.
                        _stateManager.currentOrder = changedOrder;
                        _stateManager.completedScreen = true;
                        _stateManager.payScreen = false;
                        _stateManager.completedScreenOrderId = changedOrder.Id;
                        _stateManager.completedScreenTransitionGuardOrderId = changedOrder.Id;
                        _stateManager.pendingPaymentCloseOrderId = null;
                        _stateManager.UpdateCustomerScreenOrder("OnOrderChanged", true);
                        return;
                    }
                }

                // Once an order is on the completed screen, further Bill or Closed events for it
                // are dropped so they cannot replace that screen; other statuses for it fall
                // through.
                if (_stateManager.completedScreenOrderId.HasValue && changedOrder.Id == _stateManager.completedScreenOrderId.Value)
                {
                    if (changedOrder.Status == OrderStatus.Bill || changedOrder.Status == OrderStatus.Closed)
                    {
                        PluginContext.Log.Info($"OnOrderChanged: skip post-completed echo for order {changedOrder.Number} ({changedOrder.Status}).");
                        return;
                    }
                }


                // A closed order no longer needs its payment-screen memory in paymentOrders, so
                // KeepConfirmationScreenAfterBack cannot re-show it.
                if (changedOrder.Status == OrderStatus.Closed && _stateManager.paymentOrders.Contains(changedOrder.Id))
                {
                    _stateManager.paymentOrders.Remove(changedOrder.Id);
                }

                var hostTerminalId = PluginContext.Operations.GetHostTerminal().Id;

                // Recovery: if currentOrder is already finished but another order can be edited,
                // switch context instead of treating terminal-owned document as stale.
                if (!isApiMode && _stateManager.currentOrder != null &&
                    changedOrder.Id != _stateManager.currentOrder.Id &&
                    changedOrder.LastChangedTerminalId == hostTerminalId &&
                    (changedOrder.Status == OrderStatus.New || changedOrder.Status == OrderStatus.Bill) &&
                    (_stateManager.currentOrder.Status == OrderStatus.Bill || _stateManager.currentOrder.Status == OrderStatus.Closed) &&
                    !_stateManager.payScreen)
                {
                    PluginContext.Log.Warn(
                        $"OnOrderChanged recovery: switching currentOrder from {_stateManager.currentOrder.Number} ({_stateManager.currentOrder.Status}) " +
                        $"to {changedOrder.Number} ({changedOrder.Status}) on terminal {hostTerminalId}.");

                    _stateManager.currentOrder = changedOrder;
                    _stateManager.payScreen = false;
                    _stateManager.completedScreen = false;
                    _stateManager.completedScreenOrderId = null;
                    _stateManager.completedScreenTransitionGuardOrderId = null;
                    _stateManager.pendingPaymentCloseOrderId = null;
                    // The switch resets lastOrderId and both sums to 0, so amounts from the
                    // previous order are not shown for the new one.
                    _stateManager.lastOrderId = _stateManager.currentOrder.Id;
                    _stateManager.changeSum = 0;
                    _stateManager.customResultSum = 0;
                    _stateManager.UpdateCustomerScreenOrder("OnOrderChanged", true);
                    return;
                }

                // Without a current order the id test fails, so outside API mode nothing counts as
                // current; in API mode, an edit from this host terminal is enough.
                var changedIsCurrent = changedOrder.Id == _stateManager.currentOrder?.Id ||
                                      (isApiMode && changedOrder.LastChangedTerminalId == hostTerminalId);

                //Для быстрой оплаты, когда пользователь не пробивает Чек, а меняет IsFastFoodOrder чек
                var isFastFoodClosed = changedIsCurrent &&
                                       _stateManager.currentOrder is {IsFastFoodOrder: true} &&
                                       (changedOrder.BillTime != null &&
                                        changedOrder.Payments.All(x => x.Status == PaymentStatus.Processed) &&
                                        (changedOrder.Status == OrderStatus.Closed ||
                                         changedOrder.Status == OrderStatus.Bill));

                // Example: lastOrderId = X and an event for X with status Closed gives true; a
                // Closed event for any other order gives false.
                var isOrderClosed = changedIsCurrent && changedOrder.Id == _stateManager.lastOrderId &&
                                    changedOrder.Status == OrderStatus.Closed && _stateManager.lastOrderId != null;

                PluginContext.Log.Info(
                    $"Current Order  - {_stateManager.currentOrder?.Number} {_stateManager.currentOrder?.Status} isFastFood : {_stateManager.currentOrder?.IsFastFoodOrder}, " +
                    $"BillTime: {changedOrder.BillTime}, isOrderClosed: {isOrderClosed}, isFastFoodClosed: {isFastFoodClosed}");

                if (isOrderClosed || isFastFoodClosed)
                {
                    // While a completed screen is showing, closing events leave it in place
                    // instead of switching to waiting.
                    if (_stateManager.completedScreenOrderId.HasValue)
                    {
                        PluginContext.Log.Info("skip because of completedScreenOrderId " + changedOrder.Number);
                        return;
                    }

                    _stateManager.UpdateCustomerScreenOrder("OnOrderChanged", false); // Экран с ожиданием
                    return; // Заказ закрылся
                }

                if (changedIsCurrent || isApiMode)
                {
                    // A newly created order does not interrupt the completed screen of a different
                    // order.
                    if (args.EventType == EntityEventType.Created &&
                        _stateManager.completedScreenOrderId.HasValue &&
                        _stateManager.completedScreenOrderId != changedOrder.Id)
                    {
                        return;
                    }

                    // The guard is set when the pending-close path shows the completed screen and
                    // is cleared by the recovery switch; while it is set, this path changes
                    // nothing.
                    if (_stateManager.completedScreenTransitionGuardOrderId.HasValue)
                    {
                        PluginContext.Log.Info($"OnOrderChanged: skip because of completedScreenTransitionGuardOrderId. changedOrder={changedOrder.Number}, currentOrder={_stateManager.currentOrder?.Number}");
                        return;
                    }

                    _stateManager.completedScreenOrderId = null;

                    try
                    {
                        var isDelivery = changedOrder is IDeliveryOrder;
                        PluginContext.Log.Info(
                            $"OnOrderChanged - EventType: {args.EventType}, OrderId: {changedOrder.Id}, " +
                            $"status: {changedOrder.Status}, isDelivery: {isDelivery}, Current terminal: {hostTerminalId}. Update for terminal: {changedOrder.LastChangedTerminalId}");

                        // Terminal ids come from names listed in TerminalNames. Example: two
                        // configured names matching two terminals make a change by either terminal
                        // count. With no matches, only this host terminal counts.
                        var terminalIds = PluginContext.Operations.GetTerminals()
                            .Where(t => _stateManager._appSettings.TerminalNames.Contains(t.Name))
                            .Select(t => t.Id)
                            .ToArray();

                        var hasConfiguredTerminals = terminalIds.Any();
                        var changedByThisTerminal = hasConfiguredTerminals
                            ? terminalIds.Contains(changedOrder.LastChangedTerminalId)
                            : changedOrder.LastChangedTerminalId == hostTerminalId;

                        // API mode drops changes from other terminals and drops all delivery
                        // orders.
                        if (isApiMode && !changedByThisTerminal)
                            return;

                        if (isApiMode && !hasConfiguredTerminals && changedOrder.LastChangedTerminalId != hostTerminalId)
                            return;

                        if (isApiMode && isDelivery)
                            return;

                        // An event for the current order or any New order cancels a pending switch
                        // from the completed screen to the waiting screen.
                        if (changedOrder.Id == _stateManager.currentOrder?.Id || changedOrder.Status == OrderStatus.New)
                        {
                            _stateManager.CancelPendingCompletedToWaitingTransition();
                        }

                        // Delivery orders whose numeric DeliveryStatus is above 5 are skipped.
                        // Only non-API mode reaches this check, because API mode already returned
                        // for deliveries.
                        if (isDelivery && (int)((IDeliveryOrder)changedOrder).DeliveryStatus > 5)
                        {
                            PluginContext.Log.Info($"OnOrderChanged: skip delivery by status. changedOrder={changedOrder.Number}, deliveryStatus={((IDeliveryOrder)changedOrder).DeliveryStatus}");
                            return;
                        }

                        var hideSettings = _stateManager._appSettings.UseExternalDataToHideOrder;

                        // Hiding applies when the configured key holds non-empty external data.
                        // The first terminal to see it records its own id under
                        // TerminalLastSaveTime and hides. Later, only the terminal whose id is
                        // stored hides; other terminals carry on normally.
                        if (hideSettings != null && hideSettings.IsActive)
                        {
                            var key = hideSettings.Key;
                            var externalData = PluginContext.Operations.TryGetOrderExternalDataByKey(changedOrder, key);

                            var isHideScreen = false;

                            PluginContext.Log.Info(externalData ?? "extrnalData is empty");

                            if (!string.IsNullOrWhiteSpace(externalData))
                            {
                                var lastSaveTime =
                                    PluginContext.Operations.TryGetOrderExternalDataByKey(changedOrder,
                                        "TerminalLastSaveTime");

                                if (string.IsNullOrWhiteSpace(lastSaveTime))
                                {
                                    PluginContext.Log.Info($"order {changedOrder.Id} start hiding");
                                    try
                                    {
                                        // Writes to a freshly loaded copy of the order. If the
                                        // order was modified meanwhile, the
                                        // EntityModifiedException is only logged and hiding still
                                        // proceeds.
                                        changedOrder = PluginContext.Operations.GetOrderById(changedOrder.Id);
                                        PluginContext.Operations.AddOrderExternalData("TerminalLastSaveTime",
                                            hostTerminalId.ToString(), false, changedOrder,
                                            PluginContext.Operations.AuthenticateByPin("<PIN>"));
                                    }
                                    catch (EntityModifiedException e)
                                    {
                                        PluginContext.Log.Warn(e.Message);
                                    }

                                    isHideScreen = true;
                                }
                                else if (lastSaveTime == hostTerminalId.ToString())
                                {
                                    PluginContext.Log.Info($"order {changedOrder.Id} start hiding");
                                    isHideScreen = true;
                                }

                                if (isHideScreen)
                                {
                                    // completedScreen is true only for this one screen update and
                                    // is reset straight after. The order is also cleared as
                                    // current and removed from paymentOrders.
                                    _stateManager.completedScreen = true;
                                    _stateManager.payScreen = false;

                                    if (_stateManager.paymentOrders.Contains(changedOrder.Id))
                                    {
                                        _stateManager.paymentOrders.Remove(changedOrder.Id);
                                    }

                                    _stateManager.currentOrder = null;
                                    _stateManager.completedScreenOrderId = null;

                                    _stateManager.UpdateCustomerScreenOrder("OnOrderChanged", true);
                                    PluginContext.Log.Info($"order {changedOrder.Id} hidding completed");

                                    _stateManager.completedScreen = false;
                                    return;
                                }
                            }
                        }

                        var showSettings = _stateManager._appSettings.UseExternalDataToShowPaymentScreen;

                        // payScreen is true only when the external value equals the configured
                        // Value. With KeepConfirmationScreenAfterBack, a matching order is
                        // remembered in paymentOrders and payScreen is re-derived from that set.
                        // Example: value matches, then later differs, and payScreen stays true
                        // until the order closes.
                        if (showSettings != null && showSettings.IsActive)
                        {
                            var key = showSettings.Key;
                            var value = PluginContext.Operations.TryGetOrderExternalDataByKey(changedOrder, key);

                            PluginContext.Log.Info(value ?? "extrnalData is empty");

                            if (string.IsNullOrWhiteSpace(value) || value != showSettings.Value)
                            {
                                _stateManager.payScreen = false;
                            }
                            else
                            {
                                _stateManager.payScreen = true;
                                if (_stateManager._appSettings.KeepConfirmationScreenAfterBack)
                                {
                                    if (!_stateManager.paymentOrders.Contains(changedOrder.Id))
                                    {
                                        _stateManager.paymentOrders.Add(changedOrder.Id);
                                    }
                                }
                            }

                            if (_stateManager._appSettings.KeepConfirmationScreenAfterBack)
                            {
                                _stateManager.payScreen = _stateManager.paymentOrders.Contains(changedOrder.Id);
                            }

                            _stateManager.UpdateCustomerScreenOrder("OnOrderChanged", true);
                        }

                        // Fast-food, New and Bill orders become current, as do Closed orders when
                        // showPaymentScreenOnCompletedOrder is set. Any other order clears the
                        // current order and zeroes changeSum.
                        if (changedOrder.IsFastFoodOrder ||
                            changedOrder.Status == OrderStatus.New ||
                            changedOrder.Status == OrderStatus.Bill ||
                            (_stateManager.showPaymentScreenOnCompletedOrder && changedOrder.Status == OrderStatus.Closed))
                            _stateManager.currentOrder = changedOrder;
                        else
                        {
                            _stateManager.currentOrder = null;
                            _stateManager.changeSum = 0;
                        }

                        // After the screen update, the completed flags are cleared so the next
                        // event starts from a normal screen.
                        _stateManager.UpdateCustomerScreenOrder("OnOrderChanged", !_stateManager.completedScreenTransitionGuardOrderId.HasValue);
                        _stateManager.completedScreen = false;
                        _stateManager.completedScreenOrderId = null;
                    }
                    catch (Exception e)
                    {
                        // Errors in the main path are logged with the order id and not rethrown,
                        // so the lock is released and later events are still handled.
                        PluginContext.Log.Error($"OrderId {changedOrder.Id}: {e}");
                    }
                }
                else
                {
                    PluginContext.Log.Info(
                        $"OnOrderChanged: ignored. changedOrder={changedOrder.Number} ({changedOrder.Status}), currentOrder={_stateManager.currentOrder?.Number} ({_stateManager.currentOrder?.Status}), isApiMode={isApiMode}");
                }
            }
        }

        /// <summary>
        /// Errors and completion of the event stream are ignored; the shared state is left as it
        /// is.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
