/*
 * Keeps the shared fields of a ScreenStateManager in step with each screen change that arrives
 * through IObserver<IScreen>, then refreshes the customer display. On each change it records the
 * new screen's order and updates cash session state. If the previous screen was a pay screen for a
 * different order that now looks fully paid, it first shows that order as completed. It then works
 * out the pay-screen flag, drops closed or deleted orders and keeps the order id for the next
 * call.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;

namespace Brarovo.Front.Api.DigitalSignage.Services.Observers
{
    internal sealed class ScreenChangedObserver : IObserver<IScreen>
    {
        private readonly ScreenStateManager _stateManager;
        
        public ScreenChangedObserver(ScreenStateManager state)
        {
            _stateManager = state ?? throw new ArgumentNullException(nameof(state));
        }
        
        public void OnNext(IScreen screen)
        {
            // The whole update runs under the manager's sync object, so the many fields changed
            // below stay consistent for any code taking the same lock.
            lock (_stateManager._screenStateSync)
            {
                // With no guard id set, any earlier completed-order marker is cleared so that only
                // this call can set a new one.
                if (!_stateManager.completedScreenTransitionGuardOrderId.HasValue)
                {
                    _stateManager.completedScreenOrderId = null;
                }

                SettingsService.TryLogPerformance("OnScreenChanged");
                // The null check comes after the marker reset and the log call, so both still
                // happen when a null screen throws.
                if (screen == null)
                {
                    throw new ArgumentNullException(nameof(screen));
                }

                _stateManager.currentOrder = (screen as IScreenWithOrder)?.Order;
                _stateManager.UpdateCashSessionState(screen);
                if (_stateManager.currentOrder != null)
                {
                    _stateManager.CancelPendingCompletedToWaitingTransition();
                }
            
                PluginContext.Log.Info($"OnScreenChanged currentOrder: {_stateManager.currentOrder?.Number}");
                // payScreen still holds the previous call's value here. Example: order 5 was on
                // the pay screen and the new screen has no order, so null != 5 and the branch
                // runs.
                if (!_stateManager.completedScreenOrderId.HasValue && _stateManager.payScreen && _stateManager.currentOrder?.Id != _stateManager.lastOrderId && _stateManager.lastOrderId.HasValue)
                {
                    _stateManager.pendingPaymentCloseOrderId = _stateManager.lastOrderId;
                    var lastOrder = PluginContext.Operations.TryGetOrderById(_stateManager.lastOrderId.Value);
                    // An order that can no longer be found resets every completion marker, and no
                    // completed screen is shown.
                    if (lastOrder == null)
                    {
                        PluginContext.Log.Info("skip completedScreen");
                        _stateManager.completedScreenOrderId = null;
                        _stateManager.completedScreenTransitionGuardOrderId = null;
                        _stateManager.pendingPaymentCloseOrderId = null;
                    }
                    else
                    {
                        // Any() comes before All() because All() is true for an empty list. The
                        // fast-food case also needs the new screen to hold a fast-food order.
                        var isFastFoodClosed = _stateManager.currentOrder != null && _stateManager.currentOrder.IsFastFoodOrder && lastOrder.BillTime.HasValue && lastOrder.Payments.Any() && lastOrder.Payments.All(x => x.Status == PaymentStatus.Processed) && (lastOrder.Status == OrderStatus.Closed || lastOrder.Status == OrderStatus.Bill);
                        var isOrderClosed = _stateManager.lastOrderId.HasValue && lastOrder.Id == _stateManager.lastOrderId && lastOrder.BillTime.HasValue && lastOrder.Payments.Any() && lastOrder.Payments.All(x => x.Status == PaymentStatus.Processed) && (lastOrder.Status == OrderStatus.Closed || lastOrder.Status == OrderStatus.Bill); 
                        
                        PluginContext.Log.Info($"OnScreenChanged {lastOrder.Number} isFastFoodClosed: {isFastFoodClosed}, isOrderClosed: {isOrderClosed}");
                        
                        if (isFastFoodClosed || isOrderClosed)
                        {
                            // The flags and currentOrder are set only for this one render of the
                            // completed order, then restored to the new screen's order. The guard
                            // id stays set, so the final update below passes false.
                            _stateManager.completedScreenOrderId = _stateManager.lastOrderId;
                            _stateManager.completedScreenTransitionGuardOrderId = _stateManager.lastOrderId;
                            _stateManager.completedScreen = true;
                            _stateManager.payScreen = false;
                            if (_stateManager.lastOrderId.HasValue)
                            {
                                _stateManager.currentOrder = lastOrder;
                            }
                            _stateManager.UpdateCustomerScreenOrder("OnScreenChanged", true);
                            _stateManager.completedScreen = false;
                            _stateManager.payScreen = false;
                            _stateManager.pendingPaymentCloseOrderId = null;
                            _stateManager.currentOrder = (screen as IScreenWithOrder)?.Order;
                        }
                    }
                }
                
                // payScreen is overwritten only after the check above has used its old value.
                if (screen is IOrderPayScreen)
                {
                    PluginContext.Log.Info("IOrderPayScreen");
                    _stateManager.payScreen = true;
                }
                else
                {
                    _stateManager.payScreen = false;
                }
            
                if (_stateManager.currentOrder != null)
                {
                    if (_stateManager.payScreen)
                    {
                        // Each order id is recorded once when it reaches the pay screen.
                        if (!_stateManager.paymentOrders.Contains(_stateManager.currentOrder.Id))
                            _stateManager.paymentOrders.Add(_stateManager.currentOrder.Id);
                    }
                    else
                    {
                        // Going back from the pay screen keeps payScreen true for an order that
                        // was already on it.
                        if (_stateManager._appSettings.KeepConfirmationScreenAfterBack)
                            _stateManager.payScreen = _stateManager.paymentOrders.Contains(_stateManager.currentOrder.Id);
                    
                        // Deleted orders are always dropped. Closed ones are dropped unless
                        // showPaymentScreenOnCompletedOrder is set, which leaves lastOrderId null.
                        if ((_stateManager.currentOrder.Status == OrderStatus.Closed && !_stateManager.showPaymentScreenOnCompletedOrder)||_stateManager.currentOrder.Status == OrderStatus.Deleted)
                            _stateManager.currentOrder = null;
                    }
                }

                // The next call compares against this id at the pay-screen check.
                _stateManager.lastOrderId = _stateManager.currentOrder?.Id;

                // Change and custom result sums start from zero on each screen.
                _stateManager.changeSum = 0;
                _stateManager.customResultSum = 0;
                // A set guard id makes the second argument false, and the guard and completed flag
                // are then cleared for the next change.
                _stateManager.UpdateCustomerScreenOrder("OnScreenChanged", !_stateManager.completedScreenTransitionGuardOrderId.HasValue);
                _stateManager.completedScreenTransitionGuardOrderId = null;
                _stateManager.completedScreen = false;
            }
        }

        /// <summary>
        /// Errors and the end of the screen stream are ignored.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
