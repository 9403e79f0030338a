// Stand-in for the host SDK's order, payment, screen, cheque and notification types, as 001 (SolbeTia) reads them.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum OrderCloseReason { Paid, Withdrawn }

    public enum PaymentStatus { New, Processed, Confirmed, Storned }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IService
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        string Name { get; }
        int SeatingCapacity { get; }
    }

    public interface IGuest
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IReserve
    {
        Guid Id { get; }
        int GuestsCount { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscount
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        DateTime? PrintTime { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal PayableAmount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
        IProduct Template { get; }
        decimal Amount { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IService Service { get; }
        string ServiceCustomName { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        bool IsStarted { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IUser Waiter { get; }
        IReadOnlyList<ITable> Tables { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; }
        IReserve Reserve { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<Payments.IPaymentItem> Payments { get; }
        bool IsFastFoodOrder { get; }
        int EstimatedGuestsCount { get; }
        IReadOnlyList<IGuest> Guests { get; }
    }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    /// <summary>A cafe session (shift) of the restaurant.</summary>
    public interface ICafeSession
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
    }

    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum FiscalPaymentTypeGroup { Fiscal, NotFiscal }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public sealed class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsProcessedExternally { get; }
        ExternalPaymentItemAdditionalData AdditionalData { get; }
    }
}

namespace Brarovo.Front.Api
{
    /// <summary>Data the host keeps for a payment system between its calls.</summary>
    public interface IPaymentDataContext
    {
    }

    /// <summary>A payment system a plug-in registers; the host calls it when its payment type is used.</summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        Guid DepartmentId { get; }
        Guid CrmId { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        IOrderType DefaultOrderType { get; }
        IReadOnlyList<ITable> Tables { get; }
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderPayScreen : IScreen
    {
        IOrder Order { get; }
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public sealed class BillCheque
    {
        public System.Xml.Linq.XElement BeforeFooter { get; set; }
        public System.Xml.Linq.XElement AfterFooter { get; set; }
    }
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
