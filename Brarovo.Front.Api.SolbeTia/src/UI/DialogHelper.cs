/*
 * Opens the modal payments window and applies a payment summary response to an order.
 * ProcessResult first logs the response fields and each listed payment. Only when the result code
 * is exactly "OK" does it load the order and compare what has already been paid with the order's
 * discounted total. It then closes the current order as paid unless the existing payments already
 * cover that total.
 */
using System;
using System.Linq;
using System.Windows;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.SolbeTia.Extensions;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.Orders.Operations;
using Brarovo.Front.Api.SolbeTia.Services;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.UI;
using IView = Brarovo.Front.Api.UI.IView;
using WindowClosedEventArgs = Brarovo.Front.Api.UI.WindowClosedEventArgs;

namespace Brarovo.Front.Api.SolbeTia.UI
{
    public class DialogHelper
    {

        static readonly PluginLogger _logger = new PluginLogger(nameof(DialogHelper));

        /// <summary>
        /// Открыть окно оплат
        /// </summary>
        public static void PaymentsWindow(IViewManager viewManager, WindowClosedEventHandler windowClosedEventHandler)
        {
            _logger.Info("Open window", nameof(PaymentsWindow));

            var view = new Payments();

            // The close handler is attached before the modal window is shown, so it is in place
            // when the window closes.
            view.WindowClosed += windowClosedEventHandler;

            viewManager.ShowModalWindow(view);
        }

        /// <summary>
        /// Per-payment fields are logged before the result code is checked, so a failed response is
        /// still recorded in full.
        /// </summary>
        public static void ProcessResult(PaymentSummaryResponse paymentSummaryResponse,
                                   IOperationService operationService, IPointOfSale pointOfSale, Guid orderId)
        {
            _logger.Info("Process result logic for: ", nameof(ProcessResult));
            _logger.Info($"- {nameof(paymentSummaryResponse.resultCode)}: {paymentSummaryResponse.resultCode}", nameof(ProcessResult));
            _logger.Info($"- {nameof(paymentSummaryResponse.rrn)}: {paymentSummaryResponse.rrn}", nameof(ProcessResult));
            _logger.Info($"- {nameof(paymentSummaryResponse.authCode)}: {paymentSummaryResponse.authCode}", nameof(ProcessResult));
            _logger.InfoOrder($"- {nameof(paymentSummaryResponse.amount)}: {paymentSummaryResponse.amount}", orderId.ToString(), nameof(ProcessResult));

            // The operations helper wraps the caller's operationService, while the order manager
            // is built on the plugin-wide PluginContext.Operations.
            var operations = OrderPaymentOperationsService.GetInstance(operationService, PluginContext.Log);
            var orderManager = OrdersManager.GetInstance(PluginContext.Operations, PluginContext.Log);


            foreach (var payment in paymentSummaryResponse.payments)
            {
                _logger.InfoOrder("- " + nameof(payment.paySystemName) + ": " + payment.paySystemName, orderId.ToString(), nameof(ProcessResult));
                _logger.InfoOrder("- " + nameof(payment.printableCheck) + ": " + payment.printableCheck, orderId.ToString(), nameof(ProcessResult));
                _logger.InfoOrder("- " + nameof(payment.externalPaymentSystemType) + ": " + payment.externalPaymentSystemType, orderId.ToString(), nameof(ProcessResult));
                _logger.InfoOrder("- " + nameof(payment.additionalProperties) + ": " + payment.additionalProperties, orderId.ToString(), nameof(ProcessResult));
                _logger.InfoOrder("- " + nameof(payment.billNumber) + ": " + payment.billNumber, orderId.ToString(), nameof(ProcessResult));
                _logger.InfoOrder("- " + nameof(payment.paymentSum) + ": " + payment.paymentSum, orderId.ToString(), nameof(ProcessResult));
            }

            // The comparison is ordinal and case-sensitive, so any other code, including "ok",
            // skips the reading and closing of the order entirely.
            if (paymentSummaryResponse.resultCode == "OK")
            {
                _logger.Info("Result is OK", nameof(ProcessResult));
                decimal orderAmount = Convert.ToDecimal(paymentSummaryResponse.amount);

                var order = operations.GetById(orderId);

                // The order total after discounts is the threshold that counts as fully paid.
                var paymentSum = ServiceHelpers.CalculateOrderWithDiscountSum(order);

                _logger.Info($"Order sum: {paymentSum}", nameof(ProcessResult));

                // If recorded payments already reach the total, for example 500 paid against a
                // total of 500, the method returns without closing anything.
                if (orderManager.GetOrderFactualPayments(order)
                              .Sum(x => x.Sum) >= paymentSum)
                {
                    _logger.Info("Order is already payed", nameof(ProcessResult));
                    return;
                }

                // This closes whichever order is current in the operations helper, with reason
                // Paid; orderId is not passed to this call.
                operations.CloseCurrentOrder(OrderCloseReason.Paid);

                // The existence check is only logged, and its result does not change the outcome.
                bool isOrderExist = ServiceHelpers.CheckOrderIsExist(pointOfSale, operations);
                _logger.Info($"Is order exist: {isOrderExist}", nameof(ProcessResult));
            }
        }
    }
}
