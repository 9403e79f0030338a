/*
 * Delays the customer-screen dish animation. Schedule keeps only the latest product and restarts a
 * timer. When the timer fires, SendPending pushes that product to all customer-screen clients and
 * then clears it. If Initialize has not run, no timer exists and Schedule only stores the product.
 * A delay of zero or less turns the feature off.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.DigitalSignage;
using Brarovo.Front.Api.DigitalSignage.Settings;
using System;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class DishAnimationManager
    {
        private readonly int _delaySeconds;
        private readonly Lazy<ScreenStateManager> _screenState;

        private PopupProduct _pending;
        private Timeout _timeout;

        public DishAnimationManager(AppSettings appSettings, Lazy<ScreenStateManager> screenState)
        {
            _delaySeconds = appSettings.DishAnimationDelay;
            _screenState = screenState;
        }

        public bool IsEnabled => _delaySeconds > 0;

        public void Initialize()
        {
            if (!IsEnabled) return;
            // The setting is in seconds, so a DishAnimationDelay of 3 gives 3000 ms.
            _timeout = new Timeout(SendPending, _delaySeconds * 1000, false);
        }

        public void Schedule(PopupProduct product)
        {
            _pending = product;
            if (_timeout == null) return;
            // Stopping a running timer before Start restarts the wait, so a burst of additions
            // sends only the last product.
            if (_timeout.Enabled)
                _timeout.Stop();
            _timeout.Start();
            PluginContext.Log.Info($"DishAnimationDelay: scheduled animation for {product.Product?.Name}, delay: {_delaySeconds}s");
        }

        public void Cancel()
        {
            if (_timeout?.Enabled == true) _timeout.Stop();
            _pending = null;
        }

        private void SendPending()
        {
            var popup = _pending;
            // The product is cleared before sending, so a later Cancel or timer fire finds nothing
            // to send.
            _pending = null;
            if (popup == null) return;

            var ss = _screenState.Value;
            ss.customerScreen.LastAddedItem = popup;
            ss.customerScreenHubContext.Clients.All.CustomerScreenUpdated(ss.customerScreen);
            PluginContext.Log.Info("DishAnimationDelay: sent animation for " + popup.Product?.Name);
            if (ss.customerScreen.LastAddedItem?.Image != null)
                ss.customerScreen.LastAddedItem.Image = null;

            PluginContext.Log.Info("DishAnimationDelay: " + JsonConvert.SerializeObject(ss.customerScreen, Formatting.None));
            ss.customerScreen.LastAddedItem = null;
        }
    }
}
