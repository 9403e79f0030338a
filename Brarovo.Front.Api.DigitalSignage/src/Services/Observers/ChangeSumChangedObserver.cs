/*
 * Passes change-sum values to the shared ScreenStateManager and rebuilds the customer screen. A
 * value is dropped when there is no current order, or while either completed-screen order id is
 * set, so the finished order's screen is not overwritten.
 */
using System;
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.DigitalSignage.Services.Observers
{
    sealed class ChangeSumChangedObserver : IObserver<decimal>
    {
        private readonly ScreenStateManager _stateManager;

        public ChangeSumChangedObserver(ScreenStateManager state)
        {
            _stateManager = state ?? throw new ArgumentNullException(nameof(state));
        }

        public void OnNext(decimal value)
        {
            if (_stateManager.currentOrder == null)
            {
                return;
            }

            if (_stateManager.completedScreenOrderId != null)
            {
                PluginContext.Log.Info("OnChangeSumChanged: skip completedScreenOrderId " + _stateManager.currentOrder.Number);
                return;
            }

            if (_stateManager.completedScreenTransitionGuardOrderId != null)
            {
                PluginContext.Log.Info("OnChangeSumChanged: skip guard " + _stateManager.currentOrder.Number);
                return;
            }

            // A dropped value is never stored, so the manager keeps its previous change sum until
            // a later value gets through.
            _stateManager.changeSum = value;
            _stateManager.UpdateCustomerScreenOrder("OnChangeSumChanged");
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
