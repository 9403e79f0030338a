// Stand-in for the host program behind the SDK calls of the customer screen plug-in (005): the plug-in's folders
// under the data folder, currency, catalogue look-ups, orders and cafe sessions from the restaurant's state, and
// the host's notifications as Rx subjects that the host raises.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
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
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Stub
{
    public sealed class CurrencySettings : ICurrencySettings
    {
        public string ShortName { get; set; } = "р.";
    }

    public sealed class TypeItem : IPaymentType, IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Deleted { get; set; }
        public bool IsActive { get; set; } = true;
        public bool DiscountByFlexibleSum { get; set; }
        public bool CanApplySelectively { get; set; }
        public bool ProcessAsDiscount { get; set; }
        public IDiscountType DiscountType { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsHidden { get; set; }
    }

    public sealed partial class Restaurant : IRestaurant, IIntegrationService, INotificationService
    {
        /// <summary>The folder restaurant.json was read from; the plug-in's folders are made under it.</summary>
        [JsonIgnore] public string DataDirectory { get; set; }
        /// <summary>Name of the loaded plug-in (its dll without extension), which names its folders.</summary>
        [JsonIgnore] public string PluginName { get; set; }
        public CurrencySettings CurrencySettings { get; set; } = new CurrencySettings();
        [JsonIgnore] public Dictionary<Guid, IOrder> Orders { get; } = new Dictionary<Guid, IOrder>();
        [JsonIgnore] public Dictionary<(Guid Order, string Key), string> OrderExternalData { get; } = new Dictionary<(Guid, string), string>();

        /// <summary>Configs/&lt;plug-in&gt; beside the host's Logs folder, which the host makes too.</summary>
        public string GetConfigsDirectoryPath()
        {
            Directory.CreateDirectory(Path.Combine(DataDirectory, "Logs"));
            return Directory.CreateDirectory(Path.Combine(DataDirectory, "Configs", PluginName)).FullName;
        }

        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(Path.Combine(DataDirectory, "DataStorage", PluginName)).FullName;

        public ICurrencySettings Currency => CurrencySettings;
        public IRestaurant GetHostRestaurant() => this;
        public ITerminal GetHostTerminal() => Terminals.Single(x => x.Id == HostTerminalId);

        public void AddNotificationMessage(string message, string source) => AddNotificationMessage(message, source, TimeSpan.Zero);
        public void AddWarningMessage(string message, string source) => Show($"[warning message] {source}: {message}");

        public IEnumerable<IPaymentType> GetPaymentTypes() => PaymentTypes.Select(x => new TypeItem { Id = x.Id, Name = x.Name });
        public IEnumerable<IDiscountType> GetDiscountTypes() => DiscountTypes.Select(x => new TypeItem { Id = x.Id, Name = x.Name });

        public IProduct GetProductById(Guid id) => TryGetProductById(id) ?? throw new EntityNotFoundException($"Product {id} not found");
        public IProduct TryGetProductById(Guid id) => null;
        public IEnumerable<IProductSize> GetProductScaleSizes(IProductScale scale) => Enumerable.Empty<IProductSize>();
        public bool IsStopListProductSellingRestricted(IProduct product, IProductSize size) => false;
        public IReadOnlyList<IAllergenGroup> GetAllergenGroupsByProductIds(Guid[] productIds) => new List<IAllergenGroup>();

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new EntityNotFoundException($"Order {id} not found");

        public IOrder TryGetOrderById(Guid id)
        {
            lock (Orders) return Orders.TryGetValue(id, out var order) ? order : null;
        }

        public IEnumerable<IKitchenOrder> GetKitchenOrders() => Enumerable.Empty<IKitchenOrder>();
        public IKitchenOrder TryGetKitchenOrderByOrder(IOrder order) => null;
        public void AddOrUpdateKitchenOrderExternalData(IKitchenOrder kitchenOrder, string key, ExternalDataItem item) { }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (OrderExternalData) return OrderExternalData.TryGetValue((order.Id, key), out var value) ? value : null;
        }

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            Check(credentials, null);
            lock (OrderExternalData) OrderExternalData[(order.Id, key)] = value;
        }

        /// <summary>Edits the order open on the host's screen; with none open there is nothing to edit.</summary>
        public bool TryEditCurrentOrder(Action<(IOrder order, IOperationServiceEditor editor, IViewManager vm)> edit) => false;

        public bool IsAllCafeSessionsClosed() => !IsCafeSessionOpen;
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister) => null;

        [JsonIgnore] public Subject<IScreen> ScreenSubject { get; } = new Subject<IScreen>();
        [JsonIgnore] public Subject<(IPaymentScreenUpdatedContext context, IViewManager vm)> PaymentScreenSubject { get; } = new Subject<(IPaymentScreenUpdatedContext, IViewManager)>();
        [JsonIgnore] public Subject<decimal> ChangeSumSubject { get; } = new Subject<decimal>();
        [JsonIgnore] public Subject<IRestaurant> RestaurantSubject { get; } = new Subject<IRestaurant>();
        [JsonIgnore] public Subject<EntityChangedEventArgs<ICafeSession>> CafeSessionSubject { get; } = new Subject<EntityChangedEventArgs<ICafeSession>>();
        [JsonIgnore] public Subject<ICafeSession> CafeSessionClosingSubject { get; } = new Subject<ICafeSession>();
        [JsonIgnore] public Subject<EntityChangedEventArgs<IOrder>> OrderSubject { get; } = new Subject<EntityChangedEventArgs<IOrder>>();

        IObservable<IScreen> INotificationService.ScreenChanged => ScreenSubject;
        IObservable<(IPaymentScreenUpdatedContext context, IViewManager vm)> INotificationService.PaymentScreenUpdated => PaymentScreenSubject;
        IObservable<decimal> INotificationService.ChangeSumChanged => ChangeSumSubject;
        IObservable<IRestaurant> INotificationService.RestaurantChanged => RestaurantSubject;
        IObservable<EntityChangedEventArgs<ICafeSession>> INotificationService.CafeSessionChanged => CafeSessionSubject;
        IObservable<ICafeSession> INotificationService.CafeSessionClosing => CafeSessionClosingSubject;
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderSubject;
    }
}
