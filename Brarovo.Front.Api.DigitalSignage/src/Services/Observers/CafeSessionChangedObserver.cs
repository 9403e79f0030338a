/*
 * Forwards every cafe-session change event to ScreenStateManager.OnCafeSessionChanged, which
 * clears the cached cash-session state and rebuilds the screen under the manager's lock. Error and
 * completion notifications are ignored.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using System;

namespace Brarovo.Front.Api.DigitalSignage.Services.Observers
{
    sealed class CafeSessionChangedObserver : IObserver<EntityChangedEventArgs<ICafeSession>>
    {
        private readonly ScreenStateManager _stateManager;

        public CafeSessionChangedObserver(ScreenStateManager state)
        {
            _stateManager = state ?? throw new ArgumentNullException(nameof(state));
        }

        public void OnNext(EntityChangedEventArgs<ICafeSession> args)
        {
            _stateManager.OnCafeSessionChanged(args);
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
