/*
 * Payment processor that the plugin registers under its own name.
 */
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.SolbeTia;
using System;

namespace Brarovo.Front.Api.SolbeTia
{
    /// <summary>
    /// Implementation of the plugin's payment processor.
    /// </summary>
    public class LorbebexPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Key and name both use PluginName, which matches the lookup in
        /// SolbeTia.PaymentType.
        /// </summary>
        public string PaymentSystemKey => SolbeTia.PluginName;

        public string PaymentSystemName => SolbeTia.PluginName;

        /// <summary>
        /// Returns true for any sum, order and payment type, so the silent path is always allowed.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return true;
        }

        /// <summary>
        /// Collects nothing, so no extra payment data is stored for later steps.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, Brarovo.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// The cancel, refund and pay methods have empty bodies and complete without contacting
        /// anything.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Brarovo.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, Brarovo.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Brarovo.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, Brarovo.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, Brarovo.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Returns false for every order and payment item.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, Brarovo.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Pay and PaySilently return without action, so adding this payment type goes through with
        /// no external call from this class.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Brarovo.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, Brarovo.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Brarovo.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// The refund variants, including the one without an order, return at once.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Brarovo.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, Brarovo.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Brarovo.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Brarovo.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, Brarovo.Front.Api.UI.IViewManager viewManager)
        {
        }
    }
}
