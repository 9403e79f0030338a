using System;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public sealed class MOPLoyaltyPlugin : IFrontPlugin, IDisposable
    {
        public const string PluginName = nameof(MOPLoyaltyPlugin);

        private readonly IDisposable chequeTaskProcessor;

        public MOPLoyaltyPlugin()
        {
            chequeTaskProcessor = PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor());
        }

        /// <summary>
        /// Отправляет транзакцию прошлого заказа, сохранённую для него, при возврате этого заказа.
        /// </summary>
        public static bool ReturnPastOrder(Guid orderId)
        {
            var transaction = SyncStorage.GetData(orderId);
            if (transaction == null) return false;

            Selnovia.SendTransaction(transaction);
            return true;
        }

        public void Dispose()
        {
            chequeTaskProcessor.Dispose();
        }
    }
}
