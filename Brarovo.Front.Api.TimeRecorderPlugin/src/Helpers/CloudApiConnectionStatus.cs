/*
 * Tracks whether the cloud API is reachable by listening to an external notification channel. It
 * turns the channel's text messages into a manual-reset wait handle plus ConnectedEvent. The
 * subscription is made in the static constructor, so it starts the first time any member of the
 * class is touched. Subscribers attached after the connection was announced can wait on
 * ConnectedWaitHandle instead of the event.
 */
using System;
using System.Threading;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Helpers
{
    public static class CloudApiConnectionStatus
    {
        #region Declaration

        // Notification Subscription Name
        private const string CloudApiConnectionStatusNotificationSubscriptionName = "CloudApiConnectionStatus";


        public delegate void ConnectedDelegate(bool connected);
        public static event ConnectedDelegate ConnectedEvent;
        public static readonly EventWaitHandle ConnectedWaitHandle;
        private static volatile bool alreadyConnected;
        #endregion
        static CloudApiConnectionStatus()
        {
            ConnectedWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            alreadyConnected = false;

            // Подписка на состояние API
            PluginContext.Operations
                .GetExternalNotificationSubscription(CloudApiConnectionStatusNotificationSubscriptionName)
                .Subscribe(OnExternalNotificationSubscription);
        }

        private static void OnExternalNotificationSubscription(string message)
        {
            switch (message)
            {
                case "Alive":
                    // Only the first Alive since startup, since Inactive, or since an unknown
                    // message signals the handle and raises ConnectedEvent(true). Later Alive
                    // messages change nothing.
                    if (!alreadyConnected)
                    {
                        PluginContext.Log.Info("Cloud api connection status is \"Alive\".");

                        ConnectedWaitHandle.Set();

                        var list = ConnectedEvent?.GetInvocationList();
                        PluginContext.Log.Info($"ConnectedEvent has {list?.Length ?? 0} subscribers");
                        ConnectedEvent?.Invoke(true);
                    }
                    alreadyConnected = true;
                    break;
                case "Inactive":
                    PluginContext.Log.Info("Cloud api connection status is \"Inactive\".");

                    // False is raised on every Inactive, repeated or not. It is raised before
                    // Reset, so handlers still see the handle set.
                    ConnectedEvent?.Invoke(false);

                    ConnectedWaitHandle.Reset();
                    alreadyConnected = false;
                    break;
                default:
                    // An unknown message leaves the handle as it was but lets the next Alive raise
                    // the event again.
                    alreadyConnected = false;

                    PluginContext.Log.Error($"Unknown status of {CloudApiConnectionStatusNotificationSubscriptionName} Notification Subscription - \"{message}\".");
                    break;
            }
        }
    }
}
