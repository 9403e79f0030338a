/*
 * Tracks the cloud API connection from an external notification stream and turns it into a
 * manual-reset wait handle. "Alive" sets Connected and releases all waiters until "Inactive"
 * resets it. The static constructor subscribes, so tracking starts on first use of the class.
 */
using System;
using System.Threading;   
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.CloseFiscalSessionPlugin
{
    public static class CloudApiConnectionStatus
    {
        private const string CloudApiConnectionStatusNotificationSubscriptionName = "CloudApiConnectionStatus";
        public static string CurrentStatus { get; set; }
        public static readonly EventWaitHandle Connected = new EventWaitHandle(false, EventResetMode.ManualReset);

        static CloudApiConnectionStatus()
        {
            PluginContext.Operations.GetExternalNotificationSubscription(CloudApiConnectionStatusNotificationSubscriptionName)
                .Subscribe(OnExternalNotificationSubscription);
        }

        private static void OnExternalNotificationSubscription(string message)
        {
            // Repeats are dropped, so each status is logged only when it changes. An unknown
            // message is still stored as CurrentStatus before being logged as an error.
            if (message == CurrentStatus) return;

            CurrentStatus = message;
            
            switch (message)
            {
                case "Alive":
                    PluginContext.Log.Info("Cloud api connection status is \"Alive\".");
                    Connected.Set();
                    break;
                    
                case "Inactive":
                    PluginContext.Log.Info("Cloud api connection status is \"Inactive\".");
                    Connected.Reset();
                    break;

                default:
                    PluginContext.Log.Error($@"Unknown status of CloudApiConnectionStatus Notification Subscription - ""{message}"".");
                    break;
            }
        }
    }
}
