namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    using System;
    using System.Threading;

    /// <summary>
    /// Определяет состояние подключения к облачному API.
    /// </summary>
    public static class CloudApiConnectionStatus
    {
        // Название подписки, методом которой на плагин поступают сообщения.
        private const string CloudApiConnectionStatusNotificationSubscriptionName = "CloudApiConnectionStatus";

        /// <summary>
        /// Событие, которое регулирует доступ к облачному API.
        /// </summary>
        public static readonly EventWaitHandle Connected;

        // Текущий статус.
        public static string CurrentStatus { get; set; }

        static CloudApiConnectionStatus()
        {
            Connected = new EventWaitHandle(false, EventResetMode.ManualReset);
            PluginContext.Operations.GetExternalNotificationSubscription(CloudApiConnectionStatusNotificationSubscriptionName)
                .Subscribe(OnExternalNotificationSubscription);
        }

        // Метод обработки входящих сообщений от внешнего сервиса.
        // Принимает один из двух вариантов: "Alive" - внешний сервис доступен и "Inactive" - внешний сервис недоступен.
        private static void OnExternalNotificationSubscription(string message)
        {
            if (message == CurrentStatus) { return; }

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
                    PluginContext.Log.Error($"Unknown status of {nameof(CloudApiConnectionStatus)} " +
                                            $"Notification Subscription - \"{message}\".");
                    break;
            }
        }
    }
}
