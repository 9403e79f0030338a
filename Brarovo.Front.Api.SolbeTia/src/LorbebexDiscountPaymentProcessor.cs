/*
 * Implements a payment processor for the host's payment interface that moves no money. Every pay,
 * return and emergency-cancel entry point only writes the sum and order to the plugin log.
 * CanPaySilently accepts any sum, so silent paths are open. Manual addition through CollectData is
 * refused with an exception. The instance methods keep no state of their own; the key and name
 * they report come from public static fields.
 */
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.UI;
using System;
using System.Windows;
using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia
{
    public class LorbebexDiscountPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// One static logger is shared by all instances, and each message carries the order and the
        /// calling method's name.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(LorbebexDiscountPaymentProcessor));
        public static string PAYMENT_SYSTEM_KEY = "LorbebexDiscount";
        public static string PAYMENT_SYSTEM_NAME = "LorbebexDiscount";
        public static OrderPaymentInformation OrderPayInfo = new OrderPaymentInformation();

        /// <summary>
        /// Reads the public static field on every call, so assigning PAYMENT_SYSTEM_KEY elsewhere
        /// changes what every instance reports.
        /// </summary>
        public string PaymentSystemKey => PAYMENT_SYSTEM_KEY;
        public string PaymentSystemName => PAYMENT_SYSTEM_NAME;
        /// <summary>
        /// Returns true for any sum, order or payment type, including a zero or negative sum or a
        /// null order id; the only side effect is the log entry.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            _logger.InfoOrder($"CanPaySilently on sum {sum}", orderId, nameof(CanPaySilently));
            return true;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // The message reads "cannot be added manually", so a cashier trying to add this
            // payment type by hand always gets this exception.
            throw new PaymentActionFailedException("Нельзя добавлять вручную", false);
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Only logs; nothing is reversed here, so a cancel leaves no trace except this log
            // line.
            _logger.InfoOrder($"EmergencyCancelPayment on sum {sum}", orderId, nameof(EmergencyCancelPayment));
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPaymentSilently on sum {sum}", orderId, nameof(EmergencyCancelPaymentSilently));
        }

        /// <summary>
        /// Empty on purpose of the interface contract: adding or deleting a payment item of this
        /// type triggers no extra work.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Returns false for every order and payment item without checking either.
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Takes the whole order for logging, while the return and cancel methods pass only a
            // nullable order id.
            _logger.InfoOrder($"Pay on sum {sum}", order, nameof(Pay));
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
                    IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Same as Pay but without a view manager or operation service; it still only logs the
            // sum.
            _logger.InfoOrder($"PaySilently on sum {sum}", order, nameof(PaySilently));
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Logs the refund sum and does nothing else.
            _logger.InfoOrder($"ReturnPayment on sum {sum}", orderId, nameof(ReturnPayment));
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPaymentSilently on sum {sum}", orderId, nameof(ReturnPaymentSilently));

        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            // Receives no payment data context and no transaction id, so only the sum and the
            // optional order id reach the log.
            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum {sum}", orderId, nameof(ReturnPaymentWithoutOrder));
        }

    }
}
