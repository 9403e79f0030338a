/*
 * Carries out one payment command for one order. It parses and checks the request, and it detects
 * repeat requests by looking for a payment already tagged with the request id and bank payment id.
 * It then matches the amount against what the order still owes, prints unprinted kitchen items and
 * bills the order. Next it removes stray new payments, adds the external payment and any discount,
 * and closes the order once its payments cover the total. When the order must be split between
 * cash registers, the amount is spread over the resulting orders instead. Failures become error
 * codes plus on-screen messages, and the order block is released in finally once an order id has
 * been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.Plugins.Common.Helpers;
using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers
{
    /// <summary>
    /// Handles payment requests one Handle call at a time and keeps no per-request state in fields,
    /// only the crm id and the two managers given to the constructor.
    /// </summary>
    public class PayOrderCommandHandler : BaseWebSocketCommandHandler
    {
        /// <summary>
        /// One static logger shared by all instances; every entry is tagged with the calling
        /// method's name.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(PayOrderCommandHandler));

        /// <summary>
        /// Put into every result description and into each successful response body.
        /// </summary>
        private readonly string crmId;
        
        private readonly OrdersManager ordersManager;
        
        /// <summary>
        /// Supplies the per-order session used for operations and the order block that Handle
        /// refreshes at the start and releases in finally.
        /// </summary>
        private readonly OrdersSessionsManager ordersSessionsManager;

        public PayOrderCommandHandler(OrdersManager ordersManager, OrdersSessionsManager ordersSessionsManager, string crmId)
        {
            this.crmId = crmId;
            this.ordersManager = ordersManager;
            this.ordersSessionsManager = ordersSessionsManager;
        }

        /// <summary>
        /// Runs synchronously and wraps the result with Task.FromResult. Every exit sets success,
        /// errorCode and description, and success paths put a PaymentResponse with paid and unpaid
        /// amounts in data. Exceptions from the validation, billing and payment steps fall through
        /// to the outer catch blocks.
        /// </summary>
        public override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            // Declared outside the try so finally can tell whether an order was read; it stays
            // Guid.Empty until the request's orderId is known, and then nothing is unblocked.
            var order_id = Guid.Empty;
            var result = new CommandHandleResult();

            try
            {
                _logger.Info("Try to parse request data", nameof(Handle));

                // A null request.data leaves data null, so this check also covers requests with no
                // payload.
                var data = request.data?.ToObject<PaymentRequest>();
                if (data == null)
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = $"CrmId: {crmId}. Invalid request data";
                    return Task.FromResult(result);
                }

                order_id = data.orderId;
                if (order_id == Guid.Empty)
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = $"CrmId: {crmId}. Invalid orderId";
                    return Task.FromResult(result);
                }

                // A missing timeout defaults to 300. A non-numeric value throws FormatException,
                // which the outer catch reports as INTERNAL_ERROR; because order_id is already
                // set, finally still calls UnblockOrder.
                var timeout = int.Parse(request.data.GetValue("timeout")?.ToString() ?? "300");
                
                ordersSessionsManager.RefreshOrderBlock(order_id, timeout);

                // Uses the order's own session when the sessions manager has one, otherwise the
                // plugin's global operations service; the same choice is passed to every fallback
                // call below.
                IOperationService operationService = ordersSessionsManager.GetOrderSession(data.orderId) ?? PluginContext.Operations;
                var payment_type = SolbeTia.PaymentType;
                var discount_type = SolbeTia.DiscountType;

                if (payment_type == null)
                {
                    // Logs the names of all payment types the till knows, which shows what is
                    // registered when the expected type is absent.
                    _logger.Info("Payment type not registered. Available payments: " + string.Join(", ",
                        PluginContext.Operations.GetPaymentTypes().Select(p => p.Name)), nameof(Handle));
                    
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Payment type not registered";
                    result.errorCode = "PAYMENT_TYPE_NOT_SUPPORTED";
                    return Task.FromResult(result);
                }
                
                // A missing discount type only matters when the request actually carries a
                // discount; with discount 0 the handler goes on without it.
                if (discount_type == null && data.discount > 0)
                {
                    result.success = false;
                    result.description =  $"crmId: {crmId} Discount not registered";
                    result.errorCode = "DISCOUNT_NOT_REGISTERED";
                    return Task.FromResult(result);
                }

                var order = PluginContext.Operations.TryGetOrderById(order_id);

                if (order == null)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. No such order {data.orderId}";
                    result.errorCode = "ORDER_NOT_FOUND";
                    return Task.FromResult(result);
                }

                if (order.Status == OrderStatus.Deleted)
                {
                    result.success = false;
                    result.description =  $"CrmId: {crmId}. Order deleted";
                    result.errorCode = "ORDER_DELETED";
                    return Task.FromResult(result);
                }

                // A non-null result is treated as proof that this request's payment is already on
                // the order, which makes a repeat request succeed instead of paying twice.
                var existing_payment_item = PaymentDataHelper.Find(order, payment_type, request.id, data.bankPaymentId);
               
                // A closed order counts as success only for a repeat of the payment that closed
                // it, and the converted order is returned; any other request on a closed order
                // gets ORDER_ALREADY_CLOSED.
                if (order.Status == OrderStatus.Closed)
                {
                    if (existing_payment_item != null)
                    {
                        result.success = true;
                        result.description = "Success";
                        result.data = new
                        {
                            orders = new List<Order>()
                            {
                                OrderConverter.ConvertToOrder(order, null, true)
                            },
                            crmId = crmId
                        };
                    }
                    else
                    {
                        result.success = false;
                        result.description = $"CrmId: {crmId}. Order already closed";
                        result.errorCode = "ORDER_ALREADY_CLOSED";
                    }
                    return Task.FromResult(result);
                }

                if (order.Reserve != null)
                {
                    // May change guest counts on the order and its reserve, and returns a freshly
                    // fetched order that the sums below are taken from.
                    order = ValidateReserve(operationService, order);
                }

                var checkSumForPayment = true;
                
                // Absorbs differences under one unit: if 1000 is still owed and the request brings
                // amount 999.6 with discount 0, the gap is 0.4, so amount becomes 1000 and the
                // strict check below passes.
                if (Math.Abs(data.amount + data.discount - (order.ResultSum - order.ProcessedPaymentsSum)) < 1)
                {
                    var old_amount = data.amount;

                    data.amount = order.ResultSum - order.ProcessedPaymentsSum - data.discount;
                    _logger.Info($"Change sum in request: {old_amount} -> {data.amount}", nameof(Handle));
                }

                if (existing_payment_item != null)
                {
                    // A repeat request skips the strict sum check, because its own payment already
                    // lowered what the order still owes.
                    checkSumForPayment = false;
                    _logger.Info($"Skip CheckSumForPayment {data.amount}. It's repeat request", nameof(Handle));
                    _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", nameof(Handle));
                }
               
                // Requires amount plus discount to equal exactly what remains after processed
                // payments: with 1000 owed, amount 800 and discount 100 give 900, so SUM_MISMATCH
                // is returned.
                if (checkSumForPayment && data.amount + data.discount != order.ResultSum - order.ProcessedPaymentsSum)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Sum {data.amount} does not match order total {order.ResultSum - order.ProcessedPaymentsSum}";
                    result.errorCode = "SUM_MISMATCH";
                    return Task.FromResult(result);
                }
                
                // Orders already in Bill status skip printing and billing; otherwise unprinted,
                // undeleted cooking items are sent to print first and then the order is billed.
                if (order.Status != OrderStatus.Bill)
                {
                    var cookingItems = order.Items
                        .Where(x => x.PrintTime == null && !x.Deleted)
                        .Where(x => x is IOrderCookingItem)
                        .Select(x => x as IOrderCookingItem).ToList();
                    
                    if (cookingItems.Count > 0)
                    {
                       operationService.PrintOrderItems(order, cookingItems, CredentialsHelper.GetCredentials());
                    }

                    // Each operation gets a freshly fetched order, and the order is fetched again
                    // afterwards so later steps see its current state.
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    _logger.InfoOrder("BillOrder", order, nameof(Handle));
                    operationService.BillOrder(order, 60, CredentialsHelper.GetCredentials());
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    
                    // Searched again on the billed order, so the repeat check below works on the
                    // current payment list.
                    existing_payment_item = PaymentDataHelper.Find(order, payment_type, request.id, data.bankPaymentId);
                }
                
                result.data = new object();

                // Can trigger when the discount exceeds what is owed: with 1000 owed, discount
                // 1200 and amount -200 pass the sum check, then fail here.
                if (data.amount < 0)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Sum {data.amount} less than 0";
                    result.errorCode = "SUM_MISMATCH";
                    return Task.FromResult(result);
                }
              
                // Saved before the split loop, which lowers data.amount as it pays each part; the
                // split response reports this original amount.
                var paidAmount = data.amount;
                
                // Also supplies the point-of-sale name stored in the payment custom data on the
                // non-split path.
                var check_result = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);

                if (check_result.CheckSplitRequiredResult == CheckSplitRequiredResult.Required)
                {
                    _logger.InfoOrder("Split is required", order, nameof(Handle));

                    // The order is fetched inside the lambda, so whichever service runs the split
                    // gets the current version; the result is the list of orders produced by the
                    // split.
                    var operResult = TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, operService => operService.SplitOrderBetweenCashRegisters(PluginContext.Operations.GetOrderById(order_id), CredentialsHelper.GetCredentials()));
                    
                    var orders = new List<Order>();
                    var discount_left = data.discount;
                    
                    for (int i = 0; i < operResult.Count; i ++)
                    {
                        var new_order = operResult[i];
                        var new_order_with_payment = PluginContext.Operations.GetOrderById(new_order.Id);
                        // Re-evaluated for each split order, so that order's payment data and its
                        // converted order carry its own point of sale.
                        check_result = PluginContext.Operations.NeedToSplitOrderBeforePayment(new_order_with_payment);

                        // Pays each part up to what it still lacks: amount 1500 over parts owing
                        // 1000 and 800 pays 1000, then min(500, 800) = 500, leaving the second
                        // part open.
                        var paid_sum = Math.Min(data.amount, new_order.ResultSum - new_order.Payments.Sum(a => a.Sum));

                        _logger.Info("AddExternalPaymentItem " + paid_sum, nameof(Handle));

                        // A part that already has its payments gets no payment item, but it is
                        // still closed below when its payments cover its total.
                        if (paid_sum == 0)
                        {
                            _logger.Info("Sum is 0", nameof(Handle));
                        }
                        else
                        {
                            var addExtPayResult = TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, operService =>
                                operService.AddExternalPaymentItem(paid_sum, false, new ExternalPaymentItemAdditionalData()
                                {
                                    CustomData = JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id, check_result?.PointOfSale?.Name, data.bankPaymentId))
                                }, null, payment_type, PluginContext.Operations.GetOrderById(new_order.Id), CredentialsHelper.GetCredentials(), null));
                            
                            new_order_with_payment = PluginContext.Operations.GetOrderById(new_order.Id);
                        }
                        
                        data.amount -= paid_sum;

                        // The discount goes to the parts that the payment leaves short.
                        var discount_sum = Math.Min(discount_left, new_order_with_payment.ResultSum - new_order_with_payment.Payments.Sum(a => a.Sum));
                        if (discount_sum > 0)
                        {
                            TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, operService =>
                                operService.AddExternalPaymentItem(discount_sum, false, new ExternalPaymentItemAdditionalData()
                                {
                                    CustomData = JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id, check_result?.PointOfSale?.Name, data.bankPaymentId))
                                }, null, discount_type, PluginContext.Operations.GetOrderById(new_order.Id), CredentialsHelper.GetCredentials(), null));

                            new_order_with_payment = PluginContext.Operations.GetOrderById(new_order.Id);
                            discount_left -= discount_sum;
                        }
                        orders.Add(OrderConverter.ConvertToOrder(new_order_with_payment, check_result.PointOfSale, true));
                        // Only parts whose payments reach their total are closed; a part paid
                        // partly stays open and is logged as skipped.
                        if (new_order_with_payment.Payments.Sum(a => a.Sum) >= new_order_with_payment.ResultSum)
                        {
                            _logger.InfoOrder("PayOrder", new_order_with_payment, nameof(Handle));
                            try
                            {
                                TryExecuteOperationWithIOperationServiceFallback(order_id, operationService,
                                    operService => operService.PayOrder(new_order_with_payment, true, CredentialsHelper.GetCredentials(), null));
                                continue;
                            }
                            catch (EntityAlreadyInUseException e)
                            {
                                // A failure on any part ends the request at once, and parts closed
                                // earlier in the loop stay closed.
                                _logger.Error("Order blocked", e, nameof(Handle));
                                result.success = false;
                                result.description = $"CrmId: {crmId}. Order blocked";
                                result.errorCode = "ORDER_BLOCKED";
                                PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{new_order_with_payment.Number} заблокирован. Необходимо выйти из заказа", "Lorbebex");
                                return Task.FromResult(result);
                            }
                            catch (PaymentActionFailedException ppe)
                            {
                                _logger.Error("Payment failed", ppe, nameof(Handle));
                                result.success = false;
                                result.description = $"CrmId: {crmId}. {ppe.Message} {ppe.Details} {ppe.Reason}";
                                result.errorCode = "PAYMENT_ERROR";
                                PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} ошибка оплаты.{(data?.amount > 0 ? $" Сумма: {data.amount}." : ".")} " + ppe.Message, "Lorbebex");
                                return Task.FromResult(result);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Error while adding payment to order", ex, nameof(Handle));
                                result.success = false;
                                result.description = $"CrmId: {crmId}. {ex.Message}";
                                result.errorCode = "INTERNAL_ERROR";
                                PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} ошибка оплаты.{(data?.amount > 0 ? $" Сумма: {data.amount}." : ".")} " + ex.Message, "Lorbebex");
                                return Task.FromResult(result);
                            }
                        }
                        else
                        {
                            _logger.Info("Skip PayOrder. Payments.Sum(a => a.Sum): " +
                                         new_order_with_payment.Payments.Sum(a => a.Sum), nameof(Handle));
                        }
                    }
                    
                    // Reloaded by the original id for the response; unPaid drops the fraction, so
                    // 250.75 still owed is reported as 250.
                    order = PluginContext.Operations.GetOrderById(data.orderId);
                    result.success = true;
                    result.description = "Success";
                    result.data = new PaymentResponse()
                    {
                        orderId = order.Id,
                        status = order.Status.ToString(),
                        paidAmount = paidAmount,
                        unPaid = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum),
                        crmId = crmId,
                    };
                    PluginContext.Operations.AddNotificationMessage($"Lorbebex: заказ #{order.Number}" + $" оплачено {paidAmount} KZT", "Lorbebex");
                    return Task.FromResult(result);
                }

                // On a repeat request nothing is added, and control goes straight to the closing
                // check, which closes the order if the earlier payment already covers it.
                if (existing_payment_item != null)
                {
                    _logger.Info($"Skip AddExternalPaymentItem {data.amount}", nameof(Handle));
                    _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", nameof(Handle));
                }
                else
                {
                    // Removes payments that are still new and not processed externally, so they do
                    // not count toward the total alongside the incoming payment.
                    var not_close_payments = order.Payments.Where(a => a.Status == PaymentStatus.New && !a.IsProcessedExternally);
                    foreach (var payment_item in not_close_payments)
                    {
                        try
                        {
                            _logger.Info("Delete payment: " + payment_item.Type.Name, nameof(Handle));
                            PluginContext.Operations.DeletePaymentItem(payment_item, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                        }
                        catch (ConstraintViolationException e)
                        {
                            try
                            {
                                _logger.Error("Error while deleting payment of order", e, nameof(Handle));
                                _logger.Info("Delete external payment: " + payment_item.Type.Name, nameof(Handle));
                                // When ordinary deletion hits a constraint violation, the same
                                // item is deleted as an external payment; if that fails too, it is
                                // only logged.
                                PluginContext.Operations.DeleteExternalPaymentItem(payment_item,
                                    PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Error while deleting external payment of order", ex, nameof(Handle));
                            }
                        }
                        catch (Exception e)
                        {
                            // Any other deletion error is logged and the loop moves on; the
                            // payment sum below then includes whatever could not be deleted.
                            _logger.Error("Error while deleting payment of order", e, nameof(Handle));
                        }
                    }

                    order = PluginContext.Operations.GetOrderById(order.Id);
                    // Sums every payment left on the reloaded order, processed or not, unlike the
                    // earlier checks, which use ProcessedPaymentsSum.
                    var paid_sum = order.Payments.Sum(a => a.Sum);
                    // Adds only what fits within the total: total 1000, nothing left paid, amount
                    // 900 and discount 100 give exactly 1000, so both items are added and the
                    // order can close.
                    if (paid_sum + data.amount + data.discount <= order.ResultSum)
                    {
                        if (data.amount > 0)
                        {
                            _logger.InfoOrder("AddExternalPaymentItem " + data.amount, order, nameof(Handle));
                            
                            // The fetch inside the lambda uses order_id, so the payment goes onto
                            // the order as it stands when the call runs.
                            var addExtPayResult = TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, operService =>
                                  operService.AddExternalPaymentItem(data.amount, false, new ExternalPaymentItemAdditionalData()
                                  {
                                      CustomData = JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id, check_result?.PointOfSale?.Name, data.bankPaymentId))
                                  }, null, payment_type, PluginContext.Operations.GetOrderById(order_id), CredentialsHelper.GetCredentials(), null));
                        }

                        if (data.discount > 0)
                        {
                            // The discount is added as a separate external payment item of the
                            // discount type, with the same custom data as the payment.
                            var addExtDiscResult = TryExecuteOperationWithIOperationServiceFallback(order_id, operationService, operService =>
                                   operService.AddExternalPaymentItem(data.discount, false, new ExternalPaymentItemAdditionalData()
                                   {
                                       CustomData = JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id, check_result?.PointOfSale?.Name, data.bankPaymentId))
                                   }, null, discount_type, PluginContext.Operations.GetOrderById(order_id), CredentialsHelper.GetCredentials(), null));
                        }

                        // When the payments stay below the total, an on-screen notice reports a
                        // partial payment and the order remains open below.
                        if (paid_sum + data.amount + data.discount < order.ResultSum)
                        {
                            PluginContext.Operations.AddNotificationMessage($"Lorbebex: заказ #{order.Number}" + $" - Внесена частичная оплата {data.amount}", "Lorbebex");
                        }
                    }
                    else if (order.Payments.Any(x => x.Type.Id == payment_type.Id && x.Sum == data.amount))
                    {
                        // Reached when adding would overpay but a payment of the same type and
                        // exactly this amount already exists; that is treated as a repeat and
                        // nothing is added.
                        _logger.Info($"Skip AddExternalPaymentItem {data.amount}", nameof(Handle));
                        _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", nameof(Handle));
                    }
                    else
                    {
                        // Total 1000 with 300 left on the order and amount 1000: 700 is needed and
                        // 1000 was sent, so SUM_IS_GREATER; if the order were already fully paid,
                        // needToPaid would be 0 and the branch below applies.
                        var needToPaid = order.ResultSum - paid_sum;
                        if (data.amount > 0 && needToPaid > 0)
                        {
                            _logger.Error($"The sum received: {data.amount} is greater than needed: {needToPaid}", null, nameof(Handle));
                            result.success = false;
                            result.description = $"CrmId: {crmId}. The sum received: {data.amount} is greater than needed: {needToPaid}";
                            result.errorCode = "SUM_IS_GREATER";
                            PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number}" + $" - внесена излишняя сумма {data.amount}", "Lorbebex");
                            return Task.FromResult(result);
                        }

                        // Reached when the order has no room left for a positive amount or the
                        // amount is zero, and other payments fill the order.
                        result.success = false;
                        result.errorCode = "ORDER_HAS_ANOTHER_PAYMENTS";
                        result.description = $"CrmId: {crmId}. Cannot add payment to order, there are other payments in order";
                        PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number}" +
                                                                 $" имеет другие типы оплаты", "Lorbebex");
                        return Task.FromResult(result);
                    }
                }

                order = PluginContext.Operations.GetOrderById(order_id);
                
                // Closes the order only when all its payments reach the total; otherwise the
                // response still reports success with the amount still unpaid.
                if (order.Payments.Sum(a => a.Sum) >= order.ResultSum)
                {
                    _logger.InfoOrder("PayOrder", order, nameof(Handle));
                    try
                    {
                        // The order is fetched again inside the lambda so PayOrder works on the
                        // version that includes the items just added.
                        TryExecuteOperationWithIOperationServiceFallback(order_id, operationService,
                            operServ => operServ.PayOrder(PluginContext.Operations.GetOrderById(order_id), true, CredentialsHelper.GetCredentials(), null));
                    }
                    catch (EntityAlreadyInUseException e)
                    {
                        _logger.Error("Order blocked", e, nameof(Handle));
                        result.success = false;
                        result.description = $"CrmId: {crmId}. Order blocked";
                        result.errorCode = "ORDER_BLOCKED";
                        PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} заблокирован. Необходимо выйти из заказа", "Lorbebex");
                        return Task.FromResult(result);
                    }
                    catch (PaymentActionFailedException ppe)
                    {
                        _logger.Error("Payment failed", ppe, nameof(Handle));
                        result.success = false;
                        result.description = $"CrmId: {crmId}. {ppe.Message} {ppe.Details} {ppe.Reason}";
                        result.errorCode = "PAYMENT_ERROR";
                        PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} ошибка оплаты.{(data?.amount > 0 ? $" Сумма: {data.amount}." : ".")} " + ppe.Message, "Lorbebex");
                        return Task.FromResult(result);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error( "Error while adding external payment item", ex, nameof(Handle));
                        result.success = false;
                        result.description = $"CrmId: {crmId}. {ex.Message}";
                        result.errorCode = "INTERNAL_ERROR";
                        PluginContext.Operations.AddErrorMessage($"Lorbebex: заказ #{order.Number} ошибка оплаты.{(data?.amount > 0 ? $" Сумма: {data.amount}." : ".")} " + ex.Message, "Lorbebex");
                        return Task.FromResult(result);
                    }
                }
                else
                {
                    _logger.InfoOrder("Skip PayOrder", order, nameof(Handle));
                }

                order = PluginContext.Operations.GetOrderById(data.orderId);

                result.success = true;
                result.description = "Success";
                result.data = new PaymentResponse()
                {
                    orderId = order.Id,
                    status = order.Status.ToString(),
                    paidAmount = data.amount,
                    unPaid = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum),
                    crmId = crmId,
                };

                PluginContext.Operations.AddNotificationMessage($"Lorbebex: заказ #{order.Number}" + $" оплачено {data.amount} KZT", "Lorbebex");

                return Task.FromResult(result);
            }
            catch (EntityAlreadyInUseException e)
            {
                // These outer handlers catch failures from any earlier step, so their on-screen
                // messages carry no order number.
                _logger.Error("Order blocked", e, nameof(Handle));
                result.success = false;
                result.description = $"CrmId: {crmId}. Order blocked";
                result.errorCode = "ORDER_BLOCKED";
                PluginContext.Operations.AddErrorMessage("Lorbebex: заказ заблокирован. Необходимо выйти из заказа", "Lorbebex");
                return Task.FromResult(result);
            }
            catch (PaymentActionFailedException ppe)
            {
                _logger.Error("Payment failed", ppe, nameof(Handle));
                result.success = false;
                result.description = $"CrmId: {crmId}. {ppe.Message} {ppe.Details} {ppe.Reason}";
                result.errorCode = "PAYMENT_ERROR";
                PluginContext.Operations.AddErrorMessage("Lorbebex: ошибка оплаты. " + ppe.Message, "Lorbebex");
                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                _logger.Error("Error while processing PayOrder command", ex, nameof(Handle));
                result.success = false;
                result.description = $"CrmId: {crmId}. {ex.Message}";
                result.errorCode = "INTERNAL_ERROR";
                PluginContext.Operations.AddErrorMessage("Lorbebex: ошибка оплаты. " + ex.Message, "Lorbebex");
                return Task.FromResult(result);
            }
            finally
            {
                // Runs on every exit after the order id was read, including validation failures
                // and exceptions, so the block taken by RefreshOrderBlock is always released.
                if (order_id != Guid.Empty)
                {
                    ordersSessionsManager.UnblockOrder(order_id);
                }
            }
        }

        /// <summary>
        /// Проверяет кол-во гостей для брони.
        /// <para>* Если указанный заказ имеет бронь, кол-во гостей в сервере и в брони могут быть разными</para>
        /// <para>* При несоответствии кол-ва гостей, устанавливает указанное кол-во гостей в броне</para>
        /// <para>* Изменяет EstimatedGuests (и соответственно добавляет новых гостей в заказ) и Reserve.GuestsCount до одинакового значения количества гостей.</para>
        /// <para>Возвращает актуальный экземпляр заказа</para>
        /// </summary>
        private IOrder ValidateReserve(IOperationService os, IOrder order)
        {
            // A missing reserve is only logged as a warning, and the order is returned unchanged
            // without any guest check.
            var reserveInfo = PluginContext.Operations.TryGetReserveById(order.Reserve.Id);

            if (reserveInfo == null)
            {
                _logger.WarnOrder($"Reserve {order.Reserve.Id} not found, guests count not verified", order, nameof(ValidateReserve));

                return order;
            }

            _logger.InfoOrder($"Order guests count: {order.EstimatedGuestsCount} (guests collection: {order.Guests.Count}), reserve guests count: {reserveInfo.GuestsCount}", order, nameof(ValidateReserve));

            // Equal counts need no change, and the same order instance is returned.
            if (reserveInfo.GuestsCount == order.EstimatedGuestsCount)
            {
                return order;
            }

            // Copied to a local before the lambda, so the reserve receives the order's estimated
            // count as read now; the reserve is then fetched again and its new count is written
            // back to the order, leaving both equal.
            int guestsCount = order.EstimatedGuestsCount;
            TryExecuteOperationWithIOperationServiceFallback(order.Id, os, operService => 
                operService.ChangeReserveGuestsCount(guestsCount, operService.GetReserveById(reserveInfo.Id), CredentialsHelper.GetCredentials()));

            TryExecuteOperationWithIOperationServiceFallback(order.Id, os, operService =>
                operService.ChangeEstimatedOrderGuestsCount(operService.GetReserveById(reserveInfo.Id).GuestsCount, operService.GetOrderById(order.Id), CredentialsHelper.GetCredentials()));

            // Fetched again because the two changes above leave the order instance passed in out
            // of date.
            return PluginContext.Operations.GetOrderById(order.Id);
        }
    }
}
