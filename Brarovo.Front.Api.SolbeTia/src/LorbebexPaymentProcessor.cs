/*
 * Handles payments for the LorbebexPayment payment type inside the point-of-sale host. Only Pay
 * does real work. It refuses to start when the socket connection is switched off or down, and it
 * lets non-fast-food orders through at once. For fast-food orders it demands the full remaining
 * sum and then blocks, polling the static OrderPayInfo every 100 ms until that object reports a
 * start, a cancel or a paid amount. A WPF waiting window with a cancel action is shown on the UI
 * thread, closed when payment starts, reopened after a delay, and always closed at the end. Silent
 * payment, returns and emergency cancels only log.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Properties;
using Brarovo.Front.Api.SolbeTia.Views;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.UI;
using MessageBox = System.Windows.MessageBox;

namespace Brarovo.Front.Api.SolbeTia
{
    public class LorbebexPaymentProcessor : IPaymentProcessor
    {
        private static readonly PluginLogger _logger = new PluginLogger("LorbebexPaymentProcessor");

        /// <summary>
        /// PAYMENT_SYSTEM_KEY and PAYMENT_SYSTEM_NAME are mutable statics holding the same text
        /// that the instance properties below return as fixed literals, so reassigning them does
        /// not change those properties.
        /// </summary>
        public static string PAYMENT_SYSTEM_KEY = "LorbebexPayment";
         
        public static string PAYMENT_SYSTEM_NAME = "LorbebexPayment";

        public string PaymentSystemKey => "LorbebexPayment";
        public string PaymentSystemName => "LorbebexPayment";

        /// <summary>
        /// Время ожидания перед отменой (в секундах)
        /// </summary>
        private const int DefaultWaitTimeoutSeconds = 120;
        
        /// <summary>
        /// Задержка перед запуском окна ожидания для вызова метода CancelPayment (в секундах)
        /// </summary>
        private const int DefaultCancelDelaySeconds = 15;


        /// <summary>
        /// Single static state shared by every Pay call and by whatever sets its flags; Pay
        /// replaces it with a new instance at the start of each fast-food payment, so only one
        /// fast-food payment is tracked at a time.
        /// </summary>
        public static OrderPaymentInformation OrderPayInfo = new OrderPaymentInformation();
        
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            _logger.InfoOrder($"CanPaySilently on sum {sum}", orderId, nameof(CanPaySilently));
            // Declines silent payment only when the order being paid is the one open on the
            // current order pay screen; a null orderId or any other screen yields true.
            if (orderId.HasValue && SolbeTia.CurrentScreen is IOrderPayScreen orderPayScreen &&
                orderPayScreen.Order?.Id == orderId.Value)
            {
                return false;
            }

            return true;
        }
        public void CollectData(Guid orderId, Guid paymentTypeId, Api.Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Nothing is collected before payment.
            return;
        }
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Api.Data.Organization.IPointOfSale pointOfSale,
            Api.Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Emergency cancel only logs the call; nothing is reversed here.
            _logger.InfoOrder($"EmergencyCancelPayment on sum {sum}", orderId, nameof(EmergencyCancelPayment));
            return;
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            Api.Data.Organization.IPointOfSale pointOfSale,
            Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPaymentSilently on sum {sum}", orderId,
                nameof(EmergencyCancelPaymentSilently));
            return;
        }

        public void OnPaymentAdded(Api.Data.Orders.IOrder order, Api.Data.Payments.IPaymentItem paymentItem, Api.Data.Security.IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {

        }

        public void OnPaymentDeleting(Api.Data.Orders.IOrder order, Api.Data.Payments.IPaymentItem paymentItem, Api.Data.Security.IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {

        }

        public bool OnPreliminaryPaymentEditing(Api.Data.Orders.IOrder order, Api.Data.Payments.IPaymentItem paymentItem, Api.Data.Security.IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Always false, for every order and payment item.
            return false;
            
        }

        public void Pay(decimal sum, Api.Data.Orders.IOrder order, Api.Data.Payments.IPaymentItem paymentItem, Guid transactionId, Api.Data.Organization.IPointOfSale pointOfSale,
            Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            _logger.InfoOrder($"Pay on sum {sum}", order, nameof(Pay));
            
            // Both the connect_to_socket setting and SolbeTia.SocketState must be true; otherwise
            // the payment fails before any order check, whatever the order type.
            if (!Settings.Default.connect_to_socket || !SolbeTia.SocketState)
            {
                _logger.InfoOrder($"connect_to_socket = {Settings.Default.connect_to_socket}, SocketState = {SolbeTia.SocketState}", order, nameof(Pay)); 
                throw new PaymentActionFailedException("Lorbebex Мейрамханалары сервисі қолжетімсіз/Сервис Lorbebex Рестораны недоступен.\r\n\r\nИнтернет байланысын тексеріңіз немесе техникалық қолдау қызметіне жүгініңіз./Проверьте интернет-соединение или обратитесь в техническую поддержку.\r\n\r\n", false);			
            }

            _logger.InfoOrder("Order IsFastfood = " + order.IsFastFoodOrder.ToString(), order, nameof(Pay));
            
            // Non-fast-food orders return at once, without waiting and without touching
            // OrderPayInfo.
            if (!order.IsFastFoodOrder)
            {
                return;
            }
                
            // не будем поддерживать быструю оплату не полной суммой
            if (sum != order.ResultSum - order.ProcessedPaymentsSum)
            {
                // The comparison is exact: with ResultSum 5000 and ProcessedPaymentsSum 2000, only
                // a sum of exactly 3000 passes and 2999.99 is rejected.
                throw new PaymentActionFailedException("Оплачивать можно только весь заказ", false);
            }
            
            // Время ожидания перед отменой (в секундах)
            var waitTimeout = TimeSpan.FromSeconds(Settings.Default.fastcheque_payment_wait_timeout > 0 
                ? Settings.Default.fastcheque_payment_wait_timeout 
                : DefaultWaitTimeoutSeconds);
            
            // Задержка перед запуском окна ожидания для вызова метода CancelPayment (в секундах)
            var cancelDelay = TimeSpan.FromSeconds(Settings.Default.fastcheque_payment_cancel_delay > 0 
                ? Settings.Default.fastcheque_payment_cancel_delay 
                : DefaultCancelDelaySeconds);

            // Timeout settings of zero or less fall back to the constants, so 0 gives a 120 s wait
            // and a 15 s delay. wait_window is captured by the UI-thread lambdas below and by the
            // finally block, so it is declared outside try.
            WaitWindow wait_window = null;
            
            var stopwatch = new Stopwatch();
            try
            {
                // A new OrderPayInfo with wait_for_payment set replaces any flags left by an
                // earlier payment with the new object's starting values.
                OrderPayInfo = new OrderPaymentInformation
                {
                    wait_for_payment = true
                };
                
                _logger.InfoOrder($"Fastfood payment. Wait timeout {waitTimeout.TotalSeconds} s, cancel window delay {cancelDelay.TotalSeconds} s", 
                    order, nameof(Pay));

                // start payment            
                var cancel = false;
                // Dispatcher.Invoke runs synchronously on the UI thread that must own WPF windows,
                // so the window exists before polling begins; its callback only sets the local
                // cancel flag, which the loop reads.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    wait_window = new WaitWindow("Пожалуйста, подождите", () =>
                    {
                        cancel = true;
                    });
                    wait_window.Show();
                });

                // The stopwatch first measures the wait from window display, so if payment never
                // starts the order fails after waitTimeout.
                stopwatch.Start();
                // state is 0 while waiting for payment_started, 1 once payment has started and the
                // window is closed, and 2 after the window has reopened; each transition happens
                // once.
                var state = 0;
                while(stopwatch.Elapsed < waitTimeout)
                {
                    // Polls every 100 ms. Each pass checks, in order, the start, the window
                    // reopening, the cancel flags and then paid, so a cancel seen in the same pass
                    // as a paid amount wins.
                    Thread.Sleep(100);
                    
                    if (OrderPayInfo.payment_started && state == 0)
                    {
                        state = 1;
                        // Restarting the stopwatch gives the payment a full waitTimeout counted
                        // from its start, and cancelDelay is timed from the same point.
                        stopwatch.Reset();
                        stopwatch.Start();
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.Close();
                            wait_window = null;
                        });
                    }

                    // With the defaults, the window closes at payment start, reappears 15 s later,
                    // and the loop gives up 120 s after payment start.
                    if (state == 1 && stopwatch.Elapsed > cancelDelay)
                    {
                        state = 2;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window = new WaitWindow("Пожалуйста, подождите", () =>
                            {
                                cancel = true;
                            });
                            wait_window.Show();
                        });
                    }
                    // A cancel from outside through OrderPayInfo and a cancel from the window
                    // button both end in PaymentActionCancelledException.
                    if (OrderPayInfo.cancel)
                    {
                        throw new PaymentActionCancelledException();
                    }
                    
                    if (cancel)
                    {
                        throw new PaymentActionCancelledException();
                    }

                    if (OrderPayInfo.paid > 0)
                    {
                        // Amounts within 1 of the expected sum are accepted: for sum 3000, paid
                        // 3000.50 succeeds, while paid 2999 gives a difference of 1 and fails. Any
                        // positive paid value ends the wait either way.
                        var difference = Math.Abs(OrderPayInfo.paid - sum);
                        if (difference < 1)
                        {
                            _logger.InfoOrder("Payment successful", order, nameof(Pay));
                            OrderPayInfo.payment_succesful = true;
                            return;
                        }
                        else
                        {
                            throw new PaymentActionFailedException("Некорректная сумма платежа", false);
                        }
                    }
                }

                // Reached only when the timer runs out with no cancel and no paid amount.
                throw new PaymentActionFailedException("Заказ не оплачен", false);
            }
            catch (PaymentActionCancelledException)
            {
                // Cancelled and failed exceptions are logged and rethrown unchanged; any other
                // exception is turned into a PaymentActionFailedException that carries its
                // message.
                _logger.WarnOrder("Payment cancelled by user", order, nameof(Pay));
                throw;
            }
            catch (PaymentActionFailedException ex)
            {
                _logger.ErrorOrder("Payment failed", order, ex, nameof(Pay));
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error during payment", order, ex, nameof(Pay));
                throw new PaymentActionFailedException(ex.Message, false);
            }
            finally
            {
                // Runs on every exit, including success.
                stopwatch.Stop();
                _logger.InfoOrder($"Finally for payment", order, nameof(Pay));
                try
                {
                    // Closing the window also goes through the dispatcher; a failure there is
                    // logged and swallowed, so it cannot replace the payment outcome or skip
                    // clearing wait_for_payment.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                        wait_window = null;
                    });
                }
                catch (Exception ex)
                {
                    _logger.ErrorOrder($"Error while closing waiting window", order, ex, nameof(Pay));
                }

                // Cleared last, so readers of OrderPayInfo see the wait end only after the window
                // has been handled; payment_succesful keeps whatever value was set.
                OrderPayInfo.wait_for_payment = false;
            }
        }
        public void PaySilently(decimal sum, Api.Data.Orders.IOrder order, Api.Data.Payments.IPaymentItem paymentItem, Guid transactionId, Api.Data.Organization.IPointOfSale pointOfSale,
            Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Silent payment only logs and returns normally, without checking the socket or the
            // sum.
            _logger.InfoOrder($"PaySilently on sum {sum}", order, nameof(PaySilently));
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Api.Data.Organization.IPointOfSale pointOfSale, Api.Data.Security.IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Returns only log; no refund is performed here.
            _logger.InfoOrder($"ReturnPayment on sum {sum}", orderId, nameof(ReturnPayment));
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            Api.Data.Organization.IPointOfSale pointOfSale,
            Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPaymentSilently on sum {sum}", orderId, nameof(ReturnPaymentSilently));
        }

        /// <summary>
        /// Возврат средств за заказ, если он не находится на кассе.
        /// </summary>
        /// <param name="sum">Сумма для возврата.</param>
        /// <param name="orderId">Guid заказа, за который вернуть платёж (может быть null, то есть, чек не обязательно должен быть).</param>
        /// <param name="paymentTypeId">Guid способа оплаты, для которого вызывается метод.</param>
        /// <param name="pointOfSale">Текущая точка, на которой пользователь запустил обработку платежа.</param>
        /// <param name="cashier">Пользователь, который запустил обработку платежа.</param>
        /// <param name="printer">Фискальный регистратор, установленный на точке.</param>
        /// <param name="viewManager">Модуль пользовательского интерфейса.</param>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Api.Data.Organization.IPointOfSale pointOfSale, Api.Data.Security.IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            // Only logs, whether or not orderId is null.
            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum {sum}", orderId, nameof(ReturnPaymentWithoutOrder));
        }
    }
}
