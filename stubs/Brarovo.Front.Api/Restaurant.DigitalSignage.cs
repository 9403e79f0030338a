// Stand-in for the host program behind the SDK calls of the customer screen plug-in (005): the plug-in's folders
// under the data folder, currency, catalogue look-ups, orders and cafe sessions from the restaurant's state, and
// the host's notifications as Rx subjects that the host raises (orders: Restaurant.SolbeTia.cs).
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

    /// <summary>A product, payment or discount type with what the customer screen reads of it.</summary>
    public sealed partial class NamedItem
    {
        public bool Deleted { get; set; }
        public bool IsActive { get; set; } = true;
        public bool DiscountByFlexibleSum { get; set; }
        public bool CanApplySelectively { get; set; }
        public bool ProcessAsDiscount { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsHidden { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public string ForeignName { get; set; }
        public string DescriptionForeign { get; set; }
        public string KitchenName { get; set; }
        public decimal FoodValueFat { get; set; }
        public decimal FoodValueProtein { get; set; }
        public decimal FoodValueCarbohydrate { get; set; }
        public decimal FoodValueCaloricity { get; set; }
        public bool CanSetOpenPrice { get; set; }
        public DefaultCourse DefaultCourse { get; set; }
        public ProductType Type { get; set; }
        public int MenuIndex { get; set; }
        public string Number { get; set; }
        public TimeSpan? ExpirationTime { get; set; }
        public string MeasuringUnitName { get; set; }
        public string FastCode { get; set; }
        public bool HasMenuImage { get; set; }
        public bool ImmediateCookingStart { get; set; }
        public bool UseBalanceForSell { get; set; }
        public List<string> BarcodeContainers { get; set; } = new List<string>();
        IReadOnlyList<string> IProduct.BarcodeContainers => BarcodeContainers;
        IDiscountType IPaymentType.DiscountType => DiscountType;
        IProductCategory IProduct.Category => null;
        IProductItemCategory IProduct.ItemCategory => null;
        object IProduct.Template => null;
        object IProduct.RateSchedule => null;
        object IProduct.BackgroundColor => null;
        object IProduct.FontColor => null;
        ITaxCategory IProduct.TaxCategory => null;
        IOuterEconomicActivityNomenclatureCode IProduct.OuterEconomicActivityNomenclatureCode => null;
        ICookingPlaceType IProduct.CookingPlaceType => null;
        IProductScale IProduct.Scale => Sizes.Count == 0 ? null : new ProductScale { Id = Id, Sizes = Sizes };
        IReadOnlyList<IFixedGroupModifier> IProduct.GetGroupModifiers(IProductSize size) => GroupModifiers;
    }

    public sealed partial class Restaurant : IRestaurant, IIntegrationService, INotificationService
    {
        /// <summary>The folder restaurant.json was read from; the plug-in's folders are made under it.</summary>
        [JsonIgnore] public string DataDirectory { get; set; }
        /// <summary>Name of the loaded plug-in (its dll without extension), which names its folders.</summary>
        [JsonIgnore] public string PluginName { get; set; }
        public CurrencySettings CurrencySettings { get; set; } = new CurrencySettings();

        /// <summary>Configs/&lt;plug-in&gt; beside the host's Logs folder, which the host makes too.</summary>
        public string GetConfigsDirectoryPath()
        {
            Directory.CreateDirectory(Path.Combine(DataDirectory, "Logs"));
            return Directory.CreateDirectory(Path.Combine(DataDirectory, "Configs", PluginName)).FullName;
        }

        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(Path.Combine(DataDirectory, "DataStorage", PluginName)).FullName;

        public ICurrencySettings Currency => CurrencySettings;

        public void AddWarningMessage(string message, string source) => Show($"[warning message] {source}: {message}");


        public IProduct GetProductById(Guid id) => TryGetProductById(id) ?? throw new EntityNotFoundException($"Product {id} not found");
        public IProduct TryGetProductById(Guid id) => Products.FirstOrDefault(x => x.Id == id);
        public IEnumerable<IProductSize> GetProductScaleSizes(IProductScale scale) => ((ProductScale)scale).Sizes;
        public bool IsStopListProductSellingRestricted(IProduct product, IProductSize size) => StopList.Contains(product.Id);
        public IReadOnlyList<IAllergenGroup> GetAllergenGroupsByProductIds(Guid[] productIds)
            => Products.Where(x => productIds.Contains(x.Id)).SelectMany(x => x.Allergens).Distinct().Select(x => new AllergenGroup { Name = x }).ToList();

        /// <summary>The kitchen order of each order that isn't deleted.</summary>
        public IEnumerable<IKitchenOrder> GetKitchenOrders() => GetOrders(false, true).Select(KitchenOrderOf).ToList();
        public IKitchenOrder TryGetKitchenOrderByOrder(IOrder order) => TryGetOrderById(order.Id) == null ? null : KitchenOrderOf(order);
        public void AddOrUpdateKitchenOrderExternalData(IKitchenOrder kitchenOrder, string key, ExternalDataItem item) => ((KitchenOrder)kitchenOrder).ExternalData[key] = item.Value;

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            Check(credentials, null);
            ((Order)order).ExternalData[key] = value;
        }

        /// <summary>Edits the order open on the host's screen; with none open (or one closed) there is nothing to edit.</summary>
        public bool TryEditCurrentOrder(Action<(IOrder order, IOperationServiceEditor editor, IViewManager vm)> edit)
        {
            var order = CurrentOrder;
            if (order == null || order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                return false;
            edit((order, new OrderEditor(this), null));
            return true;
        }

        public bool IsAllCafeSessionsClosed() => !IsCafeSessionOpen;
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister)
            => IsCafeSessionOpen ? GetCafeSessions().Last() : null;

        [JsonIgnore] public Subject<(IPaymentScreenUpdatedContext context, IViewManager vm)> PaymentScreenSubject { get; } = new Subject<(IPaymentScreenUpdatedContext, IViewManager)>();
        [JsonIgnore] public Subject<decimal> ChangeSumSubject { get; } = new Subject<decimal>();
        [JsonIgnore] public Subject<IRestaurant> RestaurantSubject { get; } = new Subject<IRestaurant>();
        [JsonIgnore] public Subject<EntityChangedEventArgs<ICafeSession>> CafeSessionSubject { get; } = new Subject<EntityChangedEventArgs<ICafeSession>>();

        IObservable<(IPaymentScreenUpdatedContext context, IViewManager vm)> INotificationService.PaymentScreenUpdated => PaymentScreenSubject;
        IObservable<decimal> INotificationService.ChangeSumChanged => ChangeSumSubject;
        IObservable<IRestaurant> INotificationService.RestaurantChanged => RestaurantSubject;
        IObservable<EntityChangedEventArgs<ICafeSession>> INotificationService.CafeSessionChanged => CafeSessionSubject;
    }
}
