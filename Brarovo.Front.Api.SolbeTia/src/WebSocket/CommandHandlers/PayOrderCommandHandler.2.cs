/*
 * Handles a websocket pay-order command: it reads a PaymentRequest, checks it against the stored
 * order, then records external payment and optional discount items and closes the order once
 * payments cover its total. The order is re-read by id after nearly every operation, so each step
 * works on fresh state rather than a stale snapshot. When the order must be split between cash
 * registers, the amount and discount are spread across the resulting orders in sequence, and each
 * one is paid as soon as it is covered. Every outcome, success or failure, is returned as a
 * CommandHandleResult carrying an error code, and most failures also raise a message through
 * PluginContext.Operations.
 */
namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers {
    using Data.Common;
    using Data.DataTransferObjects;
    using Data.Orders;
    using Data.Payments;
    using Exceptions;
    using Extensions;
    using Helpers;
    using Logger;
    using Models;
    using Models.ReqResp;
    using Newtonsoft.Json;
    using Orders;
    using Brarovo.Front.Api.SolbeTia;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Stateless apart from the injected managers and crmId, so one instance can serve many
    /// requests; all per-request state lives in locals inside Handle.
    /// </summary>
    public class PayOrderCommandHandler : BaseWebSocketCommandHandler {
        /// <summary>
        /// Shared by all instances; every entry is tagged with nameof(Handle) as its method name.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(PayOrderCommandHandler));

        /// <summary>
        /// Prefixed to every description and echoed back in success responses, so the caller can
        /// tell which configured endpoint answered.
        /// </summary>
        private readonly string crmId;
        private readonly OrdersManager ordersManager;
        /// <summary>
        /// Supplies a per-order operation service if one exists, and receives UnblockOrder in the
        /// finally block.
        /// </summary>
        private readonly OrdersSessionsManager ordersSessionsManager;

        public PayOrderCommandHandler( OrdersManager ordersManager, OrdersSessionsManager ordersSessionsManager, string crmId) {
            this.crmId = crmId;
            this.ordersManager = ordersManager;
            this.ordersSessionsManager = ordersSessionsManager;
        }

        /// <summary>
        /// Every return path fills the same result object and returns it instead of throwing. The
        /// finally block still runs on all of them, including the early validation returns.
        /// </summary>
        public override async Task<CommandHandleResult> Handle(WebSocketRequest request) {
            CommandHandleResult basket = new CommandHandleResult();
            // Kept outside the try so the finally block can see it; it stays Guid.Empty until a
            // valid id is read, and UnblockOrder is skipped in that case.
            var order_id = Guid.Empty;

            try {
                _logger.Info($"Try to parse request data", nameof(Handle));
                // A missing data node and a payload that deserializes to null are both reported as
                // INVALID_INPUT.
                var data = request.data?.ToObject<PaymentRequest>();

                if ( data == null ) {
                    basket.success = false;
                    basket.errorCode = "INVALID_INPUT";
                    basket.description = $"CrmId: {crmId}. Invalid request data";
                    return basket;
                }

                order_id = data.orderId;
                if ( order_id == Guid.Empty ) {
                    basket.success = false;
                    basket.errorCode = "INVALID_INPUT";
                    basket.description = $"CrmId: {crmId}. Invalid orderId";
                    return basket;
                }

                // Uses the session service registered for this order when there is one, otherwise
                // the global operations service; this choice is passed to every mutating call
                // below.
                var operationService = ordersSessionsManager.GetOrderSession(data.orderId) ?? PluginContext.Operations;

                var payment_type = SolbeTia.PaymentType;
                var discount_type = SolbeTia.DiscountType;

                if ( payment_type == null ) {
                    // Lists the names of all known payment types in the log to help configure
                    // SolbeTia.PaymentType.
                    _logger.Info($"Payment type not registered. Available payments: {string.Join(", ", PluginContext.Operations.GetPaymentTypes().Select(p => p.Name))}", nameof(Handle));
                    basket.success = false;
                    basket.description = $"CrmId: {crmId}. Payment type not registered";
                    basket.errorCode = "PAYMENT_TYPE_NOT_SUPPORTED";
                    return basket;
                }

                // A missing discount type is tolerated as long as the request carries no positive
                // discount.
                if ( discount_type == null && data.discount > 0 ) {
                    basket.success = false;
                    basket.description = $"crmId: {crmId} Discount not registered";
                    basket.errorCode = "DISCOUNT_NOT_REGISTERED";
                    return basket;
                }

                // TryGetOrderById is the lookup that can return null; the later GetOrderById calls
                // assume the order exists.
                var order = PluginContext.Operations.TryGetOrderById(order_id);
                if ( order == null ) {
                    basket.success = false;
                    basket.description = $"CrmId: {crmId}. No such order {data.orderId}";
                    basket.errorCode = "ORDER_NOT_FOUND";
                    return basket;
                }

                if ( order.Status == OrderStatus.Deleted ) {
                    basket.success = false;
                    basket.description = $"CrmId: {crmId}. Order deleted";
                    basket.errorCode = "ORDER_DELETED";
                    return basket;
                }

                // A non-null result means a payment tied to this request id or bank payment id is
                // already on the order, and the request is treated as a repeat.
                var payment_data = PaymentDataHelper.Find(order, payment_type, request.id, data.bankPaymentId);
                // A closed order that already holds this request's payment answers with success
                // and the converted order (not a PaymentResponse), so a retried request stays
                // successful; any other closed order is rejected.
                if ( order.Status == OrderStatus.Closed ) {
                    if ( payment_data != null ) {
                        basket.success = true;
                        basket.description = "Success";
                        basket.data = new { orders = new List<Order> { OrderConverter.ConvertToOrder(order) }, crmId };
                        return basket;
                    }

                    basket.success = false;
                    basket.description = $"CrmId: {crmId}. Order already closed";
                    basket.errorCode = "ORDER_ALREADY_CLOSED";
                    return basket;
                }

                // Absorbs rounding gaps below one unit. Example: ResultSum 1000,
                // ProcessedPaymentsSum 0, amount 999.6, discount 0 gives a difference of 0.4, so
                // amount becomes 1000 and the exact check below passes.
                if ( Math.Abs(data.amount + data.discount - (order.ResultSum - order.ProcessedPaymentsSum)) < 1m ) {
                    var org = data.amount;
                    data.amount = order.ResultSum - order.ProcessedPaymentsSum - data.discount;
                    _logger.Info($"Change sum in request: {org} -> {data.amount}", nameof(Handle));
                }

                // Repeat requests skip the sum check, because their own earlier payment already
                // lowers the unpaid remainder.
                bool check_sum = true;
                if ( payment_data != null ) {
                    check_sum = false;
                    _logger.Info($"Skip CheckSumForPayment {data.amount}. It's repeat request", nameof(Handle));
                    _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", nameof(Handle));
                }

                // Exact decimal comparison; it only passes for gaps of one unit or more if the
                // adjustment above didn't apply.
                if ( check_sum && data.amount + data.discount != order.ResultSum - order.ProcessedPaymentsSum ) {
                    basket.success = false;
                    basket.description = $"CrmId: {crmId}. Sum {data.amount} does not match order total {order.ResultSum - order.ProcessedPaymentsSum}";
                    basket.errorCode = "SUM_MISMATCH";
                    return basket;
                }

                // An order not yet in Bill status first has its unprinted, non-deleted cooking
                // items printed and is then billed. After billing, the order and the repeat marker
                // are read again because billing changes the order.
                if ( order.Status != OrderStatus.Bill ) {
                    var cooking = order.Items.Where(x => !x.PrintTime.HasValue && !x.Deleted).Where(x => x is IOrderCookingItem).Select(x => x as IOrderCookingItem).ToList();
                    if ( cooking.Count > 0 ) {
                        operationService.PrintOrderItems(order, cooking, CredentialsHelper.GetCredentials());
                    }

                    order = PluginContext.Operations.GetOrderById(order.Id);

                    _logger.InfoOrder("BillOrder", order);
                    operationService.BillOrder(order, 60, CredentialsHelper.GetCredentials());
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    payment_data = PaymentDataHelper.Find(order, payment_type, request.id, data.bankPaymentId);
                }

                // Set before the negative check, so that failure response carries an empty object
                // instead of null data.
                basket.data = new object();
                // A negative amount can come from the rounding adjustment. Example: remainder 100,
                // discount 100.5, amount 0.3 gives a difference of 0.8, so amount becomes -0.5.
                // The sum check passes (-0.5 + 100.5 = 100), but the request is rejected here.
                if ( data.amount < 0 ) {
                    basket.success = false;
                    basket.description = $"CrmId: {crmId}. Sum {data.amount} less than 0";
                    basket.errorCode = "SUM_MISMATCH";
                    return basket;
                }

                // Captured before the split loop lowers data.amount, so the split response reports
                // the full amount the caller sent.
                var mtAmount = data.amount;
                var check_result = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);

                if ( check_result.CheckSplitRequiredResult == CheckSplitRequiredResult.Required ) {
                    _logger.InfoOrder("Split is required", order);

                    // The delegate fetches the order by id when it runs, so it splits the current
                    // state rather than the object loaded earlier.
                    var new_orders = TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, (operService) => {
                        return operService.SplitOrderBetweenCashRegisters(PluginContext.Operations.GetOrderById(order_id), CredentialsHelper.GetCredentials());
                    });

                    var res = new List<Order>();
                    var discount_left = data.discount;
                    // Each resulting order takes as much of the remaining amount as it still
                    // needs, then as much remaining discount as fits. Example: amount 700,
                    // discount 300, orders of 600 and 400. The first gets 600 paid and 0 discount;
                    // the second gets 100 paid and 300 discount.
                    for ( int i = 0; i < new_orders.Count; i++ ) {
                        var new_order = new_orders[i];
                        var new_order_with_payment = PluginContext.Operations.GetOrderById(new_order.Id);
                        // Recomputed for each new order so its point of sale name goes into the
                        // payment's CustomData and the converted order.
                        check_result = PluginContext.Operations.NeedToSplitOrderBeforePayment(new_order_with_payment);

                        // new_order is the object returned by the split and isn't refreshed, so
                        // its payment sum excludes anything added in this iteration; paid_sum is
                        // subtracted explicitly in the discount formula.
                        var paid_sum = Math.Min(data.amount, new_order.ResultSum - new_order.Payments.Sum(a => a.Sum));
                        _logger.Info($"AddExternalPaymentItem {paid_sum}", nameof(Handle));

                        // A zero share adds no payment item, but the order is still converted and
                        // checked below.
                        if ( paid_sum == 0 ) {
                            _logger.Info("Sum is 0", nameof(Handle));
                        }
                        else {
                            TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, (operService) => {
                                return operService.AddExternalPaymentItem(paid_sum, false, new ExternalPaymentItemAdditionalData { CustomData = JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id, check_result?.PointOfSale?.Name, data.bankPaymentId)) }, null, payment_type, PluginContext.Operations.GetOrderById(new_order.Id), CredentialsHelper.GetCredentials());
                            });

                            new_order_with_payment = PluginContext.Operations.GetOrderById(new_order.Id);
                        }

                        data.amount -= paid_sum;

                        // Discount fills only what the payment share left uncovered, so payment
                        // plus discount never exceeds the order's remainder.
                        var discount_sum = Math.Min(discount_left, new_order.ResultSum - new_order.Payments.Sum(a => a.Sum) - paid_sum);
                        if ( discount_sum > 0 ) {
                            TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, (operService) => {
                                return operService.AddExternalPaymentItem(discount_sum, false, new ExternalPaymentItemAdditionalData { CustomData = JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id, check_result?.PointOfSale?.Name, data.bankPaymentId)) }, null, discount_type, PluginContext.Operations.GetOrderById(new_order.Id), CredentialsHelper.GetCredentials());
                            });

                            new_order_with_payment = PluginContext.Operations.GetOrderById(new_order.Id);
                            discount_left -= discount_sum;
                        }

                        res.Add(OrderConverter.ConvertToOrder(new_order_with_payment, check_result.PointOfSale));

                        // Each split order is paid as soon as its own payments reach its total; a
                        // failure returns at once, leaving later split orders unprocessed.
                        if ( new_order_with_payment.Payments.Sum(a => a.Sum) >= new_order_with_payment.ResultSum ) {
                            _logger.InfoOrder("PayOrder", new_order_with_payment);
                            try {
                                TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, (operService) => {
                                    operService.PayOrder(new_order_with_payment, true, CredentialsHelper.GetCredentials());
                                });
                            }
                            catch ( EntityAlreadyInUseException ex ) {
                                _logger.Error($"Order blocked", ex, nameof(Handle));

                                basket.success = false;
                                basket.description = $"CrmId: {crmId}. Order blocked";
                                basket.errorCode = "ORDER_BLOCKED";

                                // The user-facing message names the split order's number, while
                                // the payment-failure messages below use the original order's
                                // number.
                                PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{new_order_with_payment.Number} заблокирован. Необходимо выйти из заказа", "Lorbebex");
                                return basket;
                            }
                            catch ( PaymentActionFailedException ex ) {
                                _logger.Error($"Payment failed", ex, nameof(Handle));

                                basket.success = false;
                                basket.description = $"CrmId: {crmId}. {ex.Message} {ex.Details} {ex.Reason}";
                                basket.errorCode = "PAYMENT_ERROR";

                                PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} ошибка оплаты.{(data?.amount > 0 ? $" Сумма: {data.amount}." : ".")} {ex.Message}", "Lorbebex");
                                return basket;
                            }
                            catch ( Exception ex ) {
                                _logger.Error($"Error while adding payment to order", ex, nameof(Handle));

                                basket.success = false;
                                basket.description = $"CrmId: {crmId}. {ex.Message}";
                                basket.errorCode = "INTERNAL_ERROR";

                                PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} ошибка оплаты.{(data?.amount > 0 ? $" Сумма: {data.amount}." : ".")} {ex.Message}", "Lorbebex");
                                return basket;
                            }
                        }
                        else {
                            _logger.Info($"Skip PayOrder. Payments.Sum(a => a.Sum): {new_order_with_payment.Payments.Sum(a => a.Sum)}", nameof(Handle));
                        }
                    }

                    // The response describes the original order id, and its unPaid value is
                    // truncated toward zero.
                    order = PluginContext.Operations.GetOrderById(data.orderId);
                    basket.success = true;
                    basket.description = "Success";
                    basket.data = new PaymentResponse {
                        orderId = order.Id,
                        status = order.Status.ToString(),
                        paidAmount = mtAmount,
                        unPaid = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum),
                        crmId = crmId
                    };
                    PluginContext.Operations.AddNotificationMessage($"Lorbebex: заказ #{order.Number}" + $" оплачено {mtAmount} KZT", "Lorbebex");

                    return basket;
                }

                // On a repeat request no new items are added; the flow goes straight to the pay
                // step, which may complete an order left unpaid last time.
                if ( payment_data != null ) {
                    _logger.Info($"Skip AddExternalPaymentItem {data.amount}", nameof(Handle));
                    _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", nameof(Handle));
                }
                else {
                    // Clears payment items that are still Initial and not processed externally, so
                    // leftover unfinished items don't count against the new total. A
                    // ConstraintViolationException triggers a second attempt through
                    // DeleteExternalPaymentItem; every other failure is logged and the loop moves
                    // on.
                    foreach ( var current_payment in order.Payments.Where(a => a.Status == PaymentStatus.Initial && !a.IsProcessedExternally) ) {
                        try {
                            _logger.Info($"Delete payment: {current_payment.Type.Name}", nameof(Handle));
                            PluginContext.Operations.DeletePaymentItem(current_payment, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                        }
                        catch ( ConstraintViolationException ex ) {
                            try {
                                _logger.Error($"Error while deleting payment of order", ex, nameof(Handle));

                                _logger.Info($"Delete external payment: {current_payment.Type.Name}", nameof(Handle));
                                PluginContext.Operations.DeleteExternalPaymentItem(current_payment, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                            }
                            catch ( Exception ex2 ) {
                                _logger.Error($"Error while deleting external payment of order", ex2, nameof(Handle));
                            }
                        }
                        catch ( Exception ex ) {
                            _logger.Error($"Error while deleting payment of order", ex, nameof(Handle));
                        }
                    }

                    // Re-read so the sum below reflects the deletions.
                    order = PluginContext.Operations.GetOrderById(order.Id);

                    var sum = order.Payments.Sum(a => a.Sum);
                    // New items are added only if they don't push payments over the total. A
                    // partial payment is allowed and announced by notification, without paying the
                    // order.
                    if ( sum + data.amount + data.discount <= order.ResultSum ) {
                        if ( data.amount > 0 ) {
                            _logger.InfoOrder($"AddExternalPaymentItem {data.amount}", order);
                            // The delegate reads the order fresh by id. check_result here comes
                            // from the single check before the split branch, because this path is
                            // reached only when no split was required.
                            TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, (operService) => {
                                return operService.AddExternalPaymentItem(data.amount, false, new ExternalPaymentItemAdditionalData { CustomData = JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id, check_result?.PointOfSale?.Name, data.bankPaymentId)) }, null, payment_type, PluginContext.Operations.GetOrderById(order_id), CredentialsHelper.GetCredentials());
                            });
                        }

                        if ( data.discount > 0 ) {
                            TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, (operService) => {
                                return operService.AddExternalPaymentItem(data.discount, false, new ExternalPaymentItemAdditionalData { CustomData = JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id, check_result?.PointOfSale?.Name, data.bankPaymentId)) }, null, discount_type, PluginContext.Operations.GetOrderById(order_id), CredentialsHelper.GetCredentials());
                            });
                        }

                        if ( sum + data.amount + data.discount < order.ResultSum ) {
                            PluginContext.Operations.AddNotificationMessage($"Lorbebex: заказ #{order.Number}" + $" - Внесена частичная оплата {data.amount}", "Lorbebex");
                        }
                    }
                    else if ( order.Payments.Any(x => x.Type.Id == payment_type.Id && x.Sum == data.amount) ) {
                        _logger.Info($"Skip AddExternalPaymentItem {data.amount}", nameof(Handle));
                        _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", nameof(Handle));
                    }
                    else {
                        // needPaid can be zero or negative when existing payments already cover
                        // the total; only a positive remainder smaller than the amount yields
                        // SUM_IS_GREATER.
                        var needPaid = order.ResultSum - sum;
                        if ( data.amount > 0 && needPaid > 0 ) {
                            _logger.Error($"The sum received: {data.amount} is greater than needed: {needPaid}", null, nameof(Handle));

                            basket.success = false;
                            basket.description = $"CrmId: {crmId}. The sum received: {data.amount} is greater than needed: {needPaid}";
                            basket.errorCode = "SUM_IS_GREATER";

                            PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number}" + $" - внесена излишняя сумма {data.amount}", "Lorbebex");
                            return basket;
                        }

                        // Reached when nothing is left to pay or the amount is not positive, with
                        // payments already filling the order.
                        basket.success = false;
                        basket.errorCode = "ORDER_HAS_ANOTHER_PAYMENTS";
                        basket.description = $"CrmId: {crmId}. Cannot add payment to order, there are other payments in order";

                        PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} имеет другие типы оплаты", "Lorbebex");
                        return basket;
                    }
                }

                order = PluginContext.Operations.GetOrderById(order_id);
                var lorbebexItems = order.Payments.FirstOrDefault(x => x.Type.Id == SolbeTia.PaymentType.Id);
                // Pays the order only once all payments, of any type, reach its total; otherwise
                // it stays open with a partial payment.
                if ( order.Payments.Sum(a => a.Sum) >= order.ResultSum ) {
                    _logger.InfoOrder("PayOrder", order);
                    try {
                        // PayOrder receives a freshly fetched order so the items just added are
                        // included.
                        TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, (operServ) => {
                            operServ.PayOrder(PluginContext.Operations.GetOrderById(order_id), true, CredentialsHelper.GetCredentials());
                        });
                    }
                    catch ( EntityAlreadyInUseException ex ) {
                        _logger.Error($"Order blocked", ex, nameof(Handle));

                        basket.success = false;
                        basket.description = $"CrmId: {crmId}. Order blocked";
                        basket.errorCode = "ORDER_BLOCKED";

                        PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} заблокирован. Необходимо выйти из заказа", "Lorbebex");
                        return basket;
                    }
                    catch ( PaymentActionFailedException ex ) {
                        _logger.Error($"Payment failed", ex, nameof(Handle));

                        basket.success = false;
                        basket.description = $"CrmId: {crmId}. {ex.Message} {ex.Details} {ex.Reason}";
                        basket.errorCode = "PAYMENT_ERROR";

                        PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} ошибка оплаты.{(data?.amount > 0 ? $" Сумма: {data.amount}." : ".")} {ex.Message}", "Lorbebex");
                        return basket;
                    }
                    catch ( Exception ex ) {
                        _logger.Error($"Error while adding external payment item", ex, nameof(Handle));

                        basket.success = false;
                        basket.description = $"CrmId: {crmId}. {ex.Message}";
                        basket.errorCode = "INTERNAL_ERROR";

                        PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} ошибка оплаты.{(data?.amount > 0 ? $" Сумма: {data.amount}." : ".")} {ex.Message}", "Lorbebex");
                        return basket;
                    }
                }
                else {
                    _logger.InfoOrder("Skip PayOrder", order);
                }

                // Re-read after paying so the returned status reflects the outcome. paidAmount is
                // data.amount, which includes the rounding adjustment.
                order = PluginContext.Operations.GetOrderById(data.orderId);
                basket.success = true;
                basket.description = "Success";
                basket.data = new PaymentResponse {
                    orderId = order.Id,
                    status = order.Status.ToString(),
                    paidAmount = data.amount,
                    unPaid = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum),
                    crmId = crmId
                };
                PluginContext.Operations.AddNotificationMessage($"Lorbebex: заказ #{order.Number}" + $" оплачено {data.amount} KZT", "Lorbebex");
                return basket;
            } catch (EntityAlreadyInUseException ex) {
                _logger.Error($"Order blocked", ex, nameof(Handle));

                basket.success = false;
                basket.description = $"CrmId: {crmId}. Order blocked";
                basket.errorCode = "ORDER_BLOCKED";

                PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ заблокирован. Необходимо выйти из заказа", "Lorbebex");
                return basket;
            }
            catch ( PaymentActionFailedException ex ) {
                _logger.Error($"Payment failed", ex, nameof(Handle));

                basket.success = false;
                basket.description = $"CrmId: {crmId}. {ex.Message} {ex.Details} {ex.Reason}";
                basket.errorCode = "PAYMENT_ERROR";

                PluginContext.Operations.AddErrorMessage($"Lorbebex: ошибка оплаты. {ex.Message}", "Lorbebex");
                return basket;
            }
            catch ( Exception ex ) {
                _logger.Error($"Error while processing PayOrder command", ex, nameof(Handle));

                basket.success = false;
                basket.description = $"CrmId: {crmId}. {ex.Message}";
                basket.errorCode = "INTERNAL_ERROR";

                PluginContext.Operations.AddErrorMessage($"Lorbebex: ошибка оплаты. {ex.Message}", "Lorbebex");
                return basket;
            }
            finally {
                // Runs on every exit once a non-empty id was read, including validation failures
                // and caught exceptions.
                if ( order_id != Guid.Empty ) {
                    ordersSessionsManager.UnblockOrder(order_id);
                }
            }
        }
    }
}
