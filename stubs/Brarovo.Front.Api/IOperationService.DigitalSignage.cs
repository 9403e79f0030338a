// Stand-in for the host SDK's calls that the customer screen plug-in (005) makes: catalogue, orders, cafe
// sessions, host notifications and the plug-in's own folders.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        ITerminal GetHostTerminal();
        IRestaurant GetHostRestaurant();
        IEnumerable<IPaymentType> GetPaymentTypes();
        IEnumerable<IDiscountType> GetDiscountTypes();
        IProduct GetProductById(Guid id);
        IProduct TryGetProductById(Guid id);
        IEnumerable<IProductSize> GetProductScaleSizes(IProductScale scale);
        bool IsStopListProductSellingRestricted(IProduct product, IProductSize size);
        IReadOnlyList<IAllergenGroup> GetAllergenGroupsByProductIds(Guid[] productIds);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IEnumerable<IKitchenOrder> GetKitchenOrders();
        IKitchenOrder TryGetKitchenOrderByOrder(IOrder order);
        void AddOrUpdateKitchenOrderExternalData(IKitchenOrder kitchenOrder, string key, ExternalDataItem item);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        bool TryEditCurrentOrder(Action<(IOrder order, IOperationServiceEditor editor, IViewManager vm)> edit);
        bool IsAllCafeSessionsClosed();
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister);
    }

    /// <summary>The plug-in's own folders, from PluginContext.Integration.</summary>
    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetDataStorageDirectoryPath();
    }

    /// <summary>The host's notifications, from PluginContext.Notifications.</summary>
    public interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IPaymentScreenUpdatedContext context, IViewManager vm)> PaymentScreenUpdated { get; }
        IObservable<decimal> ChangeSumChanged { get; }
        IObservable<IRestaurant> RestaurantChanged { get; }
        IObservable<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged { get; }
        IObservable<ICafeSession> CafeSessionClosing { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public static partial class PluginContext
    {
        public static IIntegrationService Integration => (IIntegrationService)Operations;
        public static INotificationService Notifications => (INotificationService)Operations;
    }
}
