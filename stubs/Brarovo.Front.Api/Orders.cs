// Stand-in for the host SDK's order, assortment, screen and session types, with the members the plug-ins read.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Data.Organization
{
    public interface ICurrencySettings
    {
        string ShortName { get; }
    }

    public interface IRestaurant
    {
        Guid DepartmentId { get; }
        Guid CrmId { get; }
        ICurrencySettings Currency { get; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public enum ProductType { Dish, Goods, Modifier, Service, Rate }

    public enum DefaultCourse { VIP, First, Second, Third, Fourth }

    public interface INamed
    {
        string Name { get; }
    }

    public interface IProductCategory : INamed { }
    public interface IProductItemCategory { string Code { get; } }
    public interface ITaxCategory : INamed { }
    public interface ICookingPlaceType : INamed { }
    public interface IProductScale { Guid Id { get; } }
    public interface IProductSize : INamed { Guid Id { get; } }
    public interface IAllergenGroup : INamed { }
    public interface IProductGroup : INamed { Guid Id { get; } }
    public interface IOuterEconomicActivityNomenclatureCode { string OuterEanCode { get; } }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string FullName { get; }
        string Description { get; }
        string ForeignName { get; }
        string DescriptionForeign { get; }
        string KitchenName { get; }
        decimal FoodValueFat { get; }
        decimal FoodValueProtein { get; }
        decimal FoodValueCarbohydrate { get; }
        decimal FoodValueCaloricity { get; }
        decimal Price { get; }
        bool CanSetOpenPrice { get; }
        DefaultCourse DefaultCourse { get; }
        ProductType Type { get; }
        IProductCategory Category { get; }
        IProductItemCategory ItemCategory { get; }
        bool IsActive { get; }
        int MenuIndex { get; }
        string Number { get; }
        TimeSpan? ExpirationTime { get; }
        object Template { get; }
        string MeasuringUnitName { get; }
        object RateSchedule { get; }
        object BackgroundColor { get; }
        string FastCode { get; }
        object FontColor { get; }
        bool HasMenuImage { get; }
        bool ImmediateCookingStart { get; }
        IReadOnlyList<string> BarcodeContainers { get; }
        ITaxCategory TaxCategory { get; }
        IOuterEconomicActivityNomenclatureCode OuterEconomicActivityNomenclatureCode { get; }
        bool UseBalanceForSell { get; }
        ICookingPlaceType CookingPlaceType { get; }
        IProductScale Scale { get; }
        IReadOnlyList<IFixedGroupModifier> GetGroupModifiers(IProductSize size);
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum PaymentStatus { New, Processed, Paid, Confirmed, Storned }


    public enum DeliveryStatus { Unconfirmed, New, Waiting, CookingStarted, CookingCompleted, OnWay, Delivered, Closed, Cancelled }

    public interface IGuest { Guid Id { get; } string Name { get; } }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool Deleted { get; }
        bool IsActive { get; }
        bool DiscountByFlexibleSum { get; }
        bool CanApplySelectively { get; }
    }

    public interface IDiscountItem { IDiscountType DiscountType { get; } }

    public interface IComment { string Comment { get; } }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        DateTime? PrintTime { get; }
        IGuest Guest { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
    }

    public interface IService : Assortment.INamed { Guid Id { get; } }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IService Service { get; }
        string ServiceCustomName { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        bool IsStarted { get; }
    }

    public interface IDeletionMethod { }

    public interface IFixedSimpleModifier
    {
        IProduct Product { get; }
        int? FreeOfChargeAmount { get; }
    }

    public interface IFixedChildModifier
    {
        IProduct Product { get; }
        int DefaultAmount { get; }
        bool HideIfDefaultAmount { get; }
        bool AmountIndependentOfParentAmount { get; }
    }

    public interface IFixedGroupModifier
    {
        IProductGroup ProductGroup { get; }
        int MinimumAmount { get; }
        IReadOnlyList<IFixedChildModifier> Items { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        string ProductCustomName { get; }
        decimal Amount { get; }
        decimal PayableAmount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal Cost { get; }
        IProductGroup ProductGroup { get; }
        bool AmountIndependentOfParentAmount { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        string ProductCustomName { get; }
        IProductSize Size { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        decimal Price { get; }
        IComment Comment { get; }
        IDeletionMethod DeletionMethod { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        IReadOnlyList<IFixedSimpleModifier> AvailableSimpleModifiers { get; }
        IReadOnlyList<IFixedGroupModifier> AvailableGroupModifiers { get; }
    }

    public interface IOrderCompoundItemTemplate : Assortment.INamed { Guid Id { get; } }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        string ProductCustomName { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        decimal Amount { get; }
        IComment Comment { get; }
        IOrderCompoundItemTemplate Template { get; }
        IProductSize Size { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
        IReadOnlyList<IFixedSimpleModifier> AvailableCommonSimpleModifiers { get; }
        IReadOnlyList<IFixedGroupModifier> AvailableCommonGroupModifiers { get; }
        IReadOnlyList<IFixedSimpleModifier> AvailableComponentSimpleModifiers { get; }
        IReadOnlyList<IFixedGroupModifier> AvailableComponentGroupModifiers { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        DateTime? BillTime { get; }
        IUser Waiter { get; }
        IReadOnlyList<ITable> Tables { get; }
        bool IsFastFoodOrder { get; }
        int EstimatedGuestsCount { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal ProcessedPaymentsSum { get; }
        decimal ResultSum { get; }
        decimal FullSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        string Comment { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; }
        IReserve Reserve { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        Guid LastChangedTerminalId { get; }
        IReadOnlyList<IGuest> Guests { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool ProcessAsDiscount { get; }
        IDiscountType DiscountType { get; }
        bool IsEnabled { get; }
        bool IsHidden { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        PaymentStatus Status { get; }
        decimal Sum { get; }
        bool IsPrepay { get; }
        IPaymentType Type { get; }
        bool IsProcessedExternally { get; }
        ExternalPaymentItemAdditionalData AdditionalData { get; }
    }
}

namespace Brarovo.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder
    {
        Guid Id { get; }
        Guid BaseOrderId { get; }
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public interface ICafeSession
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
        ICashRegister CashRegister { get; }
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IScreen { }
    public interface IScreenWithOrder : IScreen { IOrder Order { get; } }
    public interface IOrderPayScreen : IScreenWithOrder { }
    public interface IOpenCafeSessionScreen : IScreen { }
}

namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Updated, Removed }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Brarovo.Front.Api.OperationContexts
{
    public interface IPaymentScreenUpdatedContext
    {
        Guid? OrderId { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Brarovo.Front.Api.Editors
{
    public interface IEditSession
    {
        bool HasChanges { get; }
        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order);
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest);
        IOrderModifierItem AddOrderModifierItem(decimal amount, IProduct product, IProductGroup productGroup, IOrder order, IOrderProductItem productItem);
        void ChangeSelectiveDiscount(List<(Guid, decimal)> items, IOrder order, IDiscountType discountType);
        void ChangeSelectiveDiscount(IOrder order, IDiscountType discountType, List<IOrderProductItem> productItems, List<IOrderProductItem> removedItems, object details);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order);
        void AddDiscount(IDiscountType discountType, IOrder order);
    }

    /// <summary>What TryEditCurrentOrder hands its callback beside the order: the order-editing calls.</summary>
    public interface IOperationServiceEditor
    {
        IProduct GetProductById(Guid id);
        ICredentials GetDefaultCredentials();
        ICredentials AuthenticateByPin(string pin);
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest, ICredentials credentials = null);
        void AddNotificationMessage(string message, string source);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession session, ICredentials credentials);
        void ChangeSelectiveDiscount(List<(Guid, decimal)> items, IOrder order, IDiscountType discountType, ICredentials credentials);
        void ChangeSelectiveDiscount(IOrder order, IDiscountType discountType, List<IOrderProductItem> productItems, List<IOrderProductItem> removedItems, object details, ICredentials credentials);
    }
}


namespace Brarovo.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }
}
