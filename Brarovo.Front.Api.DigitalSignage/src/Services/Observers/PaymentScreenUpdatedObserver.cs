/*
 * Reacts to payment screen updates. It marks the payment screen active and remembers the current
 * order in paymentOrders. When the current order's single payment uses a payment type tied to an
 * active discount type that is not yet on the order, it works out a custom result sum to show.
 * That sum is kept in DiscountStorage, keyed by order and payment type, so later updates reuse it
 * until the order's ResultSum changes.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.DigitalSignage.Storage;

namespace Brarovo.Front.Api.DigitalSignage.Services.Observers
{
    internal sealed class PaymentScreenUpdatedObserver
    {
        private readonly ScreenStateManager _stateManager;

        public PaymentScreenUpdatedObserver(ScreenStateManager state)
        {
            _stateManager = state ?? throw new ArgumentNullException(nameof(state));
        }

        /// <summary>
        /// Only the context in Item1 is used; the view manager is ignored.
        /// </summary>
        public void Process((IPaymentScreenUpdatedContext, IViewManager) tuple)
        {
            var orderId = tuple.Item1?.OrderId;
            var payments = tuple.Item1?.Payments;

            // customResultSum is reset to null before any check, so every early return leaves the
            // payment screen on with no custom sum.
            _stateManager.customResultSum = null;
            _stateManager.payScreen = true;

            // Recording the order here lets KeepConfirmationScreenAfterBack restore the payment
            // screen later.
            if (_stateManager.currentOrder != null && !_stateManager.paymentOrders.Contains(_stateManager.currentOrder.Id))
            {
                _stateManager.paymentOrders.Add(_stateManager.currentOrder.Id);
            }

            try
            {
                if (orderId == _stateManager.currentOrder?.Id)
                {
                    // Exactly one payment is required; a null list or any other count returns.
                    if (payments is not { Count: 1 })
                        return;

                    var paymentType = payments.First().Type;
                    var discountType = paymentType?.DiscountType;

                    if (paymentType == null || discountType == null ||
                        discountType.Deleted ||
                        !discountType.IsActive ||
                        !paymentType.IsEnabled || paymentType.IsHidden)
                        return;

                    var queryOrder = PluginContext.Operations.GetOrderById((Guid)orderId);

                    // If the discount is already applied to the order, the screen keeps the
                    // order's own sums.
                    if (queryOrder.Discounts.Any(d => d.DiscountType.Id == discountType.Id))
                        return;

                    var orderSum = payments.First().Sum;
                    var orderDiscountSum = queryOrder.ResultSum;

                    // An equal payment sum and ResultSum means there is no difference to show.
                    if (orderDiscountSum == orderSum)
                        return;

                    var discountData = DiscountStorage.GetData((Guid)orderId, paymentType.Id);

                    // A zero-sum payment is stored with Ignore set and shows a custom sum of 0
                    // without refreshing the screen.
                    var ignore = orderSum == decimal.Zero;
                    if (discountData == null)
                    {
                        DiscountStorage.AddData(new DiscountData
                        {
                            OrderId = queryOrder.Id,
                            DiscountTypeId = discountType.Id,
                            ResultSum = queryOrder.ResultSum,
                            ResultSumAfterDiscount = orderSum,
                            PaymentTypeId = paymentType.Id,
                            Ignore = ignore
                        });

                        _stateManager.customResultSum = orderSum;
                        DiscountStorage.Save();

                        if (ignore)
                        {
                            _stateManager.customResultSum = 0;
                            return;
                        }
                    }
                    else
                    {
                        if (discountData.Ignore)
                        {
                            _stateManager.customResultSum = 0;
                            return;
                        }

                        // Example: stored ResultSum 500 with 450 after discount. If the order is
                        // still 500, 450 is reused; if it is now 600, the record is replaced and
                        // the new payment sum is shown.
                        if (queryOrder.ResultSum != discountData.ResultSum)
                        {
                            DiscountStorage.Remove(discountData);
                            DiscountStorage.AddData(new DiscountData
                            {
                                OrderId = queryOrder.Id,
                                DiscountTypeId = discountType.Id,
                                ResultSum = queryOrder.ResultSum,
                                ResultSumAfterDiscount = orderSum,
                                PaymentTypeId = paymentType.Id,
                                Ignore = ignore
                            });

                            _stateManager.customResultSum = orderSum;
                            DiscountStorage.Save();
                        }
                        else
                        {
                            _stateManager.customResultSum = discountData.ResultSumAfterDiscount;
                        }
                    }

                    // Reached only when a custom sum was set and no earlier check returned.
                    _stateManager.UpdateCustomerScreenOrder("OnPaymentScreenUpdated", true);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"OnPaymentScreenUpdated {orderId}: {e}");
            }
        }
    }
}
