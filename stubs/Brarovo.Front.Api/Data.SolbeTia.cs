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
    public enum OrderCloseReason { Paid, Withdrawn }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        string Name { get; }
        int SeatingCapacity { get; }
    }

    public interface IReserve
    {
        Guid Id { get; }
        int GuestsCount { get; }
    }

    public interface IAppliedDiscount
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
    }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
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

    public sealed class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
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

namespace Brarovo.Front.Api.Data.Cheques
{
    public sealed class BillCheque
    {
        public System.Xml.Linq.XElement BeforeFooter { get; set; }
        public System.Xml.Linq.XElement AfterFooter { get; set; }
    }
}

