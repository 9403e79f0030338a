/*
 * Turns an order from the front API into a customer-screen model made of money totals, each as a
 * `Price` pair, and a flat list of display lines. `MakeOrder` works out discount, markup,
 * prepayment and change, then `MakeOrderItems` walks the non-deleted items guest by guest. For
 * each guest it emits services (when enabled), then products with their modifiers, then compound
 * items with common and per-component modifiers. In API terminal mode, items whose unescaped
 * comment contains certain marker strings are dropped, and product modifiers become prefixed text
 * lines built by `CompressedModifiers` and `ModifiersStrings`. In the other mode `MakeModifiers`
 * emits one line per hidden default and per assigned modifier. The settings are read once in the
 * constructor and the shown code does not change them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Properties;
using Brarovo.Front.Api.DigitalSignage.Settings;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    /// <summary>
    /// Builds display models for an order; apart from the converter, its only state is the flags
    /// copied from settings at construction.
    /// </summary>
    public class CustomerScreenOrderFactory
    {
        /// <summary>
        /// Every `Price` is made by calling this converter twice on the same value, once with the
        /// flag false and once with it true.
        /// </summary>
        private readonly DecimalToMoneyConverter decimalToMoneyConverter;
        /// <summary>
        /// Suffix that is appended to each predefined key, and that ends the combo marker; in API
        /// mode an item whose comment contains key plus suffix is hidden.
        /// </summary>
        private const string predefinedCommentValueToHide = "=0/0/1";
        /// <summary>
        /// Built by concatenation, so the combo marker always ends with the same suffix as the
        /// predefined keys.
        /// </summary>
        private const string ComboComponentCommentMarkerToHide = "в набор" + predefinedCommentValueToHide;
        /// <summary>
        /// A product is hidden by this name only when its comment also contains
        /// `NoThanksCommentKeyAndValueToHide`; the name alone is not enough.
        /// </summary>
        private const string NoThanksProductToHide = "Нет спасибо";
        private const string NoThanksCommentKeyAndValueToHide = "Продукт=1/1/1";
        private const string IgnoreModifierNumber = "40000100";
        /// <summary>
        /// Each key is joined with the suffix at filter time; for example "Напиток" becomes
        /// "Напиток=0/0/1", and a comment containing that text hides the item.
        /// </summary>
        private string[] predefinedCommentKeys = new[]
        {
            "Картофель",
            "Напиток",
            "Продукт",
        };
        /// <summary>
        /// True only when `TerminalMode` equals "API_mode" exactly, because the string comparison
        /// is ordinal and case-sensitive. It switches on comment filtering and text-style modifier
        /// rendering.
        /// </summary>
        private bool isApiMode;
        /// <summary>
        /// When false, service items are left out of the output entirely.
        /// </summary>
        private bool showServices;
        /// <summary>
        /// Makes `GetDishName` prefer the product's kitchen name when that name is not blank.
        /// </summary>
        private bool useAdaptiveNameForKitchen;
        /// <summary>
        /// When set, every product item's name and raw comment is written to the plugin log.
        /// </summary>
        private bool logPerformance;
        
        /// <summary>
        /// `appSettings` is not null-checked, so a null value fails with a `NullReferenceException`
        /// on the first property read.
        /// </summary>
        public CustomerScreenOrderFactory(DecimalToMoneyConverter decimalToMoneyConverter, AppSettings appSettings)
        {
            this.decimalToMoneyConverter = decimalToMoneyConverter ?? throw new ArgumentNullException(nameof(decimalToMoneyConverter));
            this.isApiMode = appSettings.TerminalMode == "API_mode";
            this.showServices = appSettings.ShowServices;
            this.useAdaptiveNameForKitchen = appSettings.UseAdaptiveNameForKitchen;
            this.logPerformance = appSettings.LogPerformance;
        }

        /// <summary>
        /// `currencySettings` is checked before `order`, so a null `currencySettings` throws even
        /// when `order` is null. A null `order` returns null without building anything.
        /// </summary>
        public Models.Order MakeOrder(IOrder order, decimal changeSum, ICurrencySettings currencySettings, decimal? customResultSum)
        {
            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            if (order == null)
                return null;

            // A lifted comparison with a null `customResultSum` is false, so null, zero or
            // negative values fall back to `order.ResultSum`; for example, FullSum 1000 and a
            // custom sum of 900 give a total discount of 100.
            decimal resultSum = customResultSum > 0 ? customResultSum.Value : order.ResultSum;
            decimal totalDiscountSum = order.FullSum - resultSum;

            // Payments whose type is processed as a discount are added to the discount; a payment
            // with a null type is excluded, and null `Payments` yields 0.
            decimal discountSumAfterRounding = order.Payments?.Where(p => p.Type?.ProcessAsDiscount ?? false).Sum(p => p.Sum) ?? 0m;    
            if (discountSumAfterRounding > 0)
            {
                totalDiscountSum += discountSumAfterRounding;
            }

            decimal totalPaymentSum = order.Payments?.Sum(payment => payment.Sum) ?? 0m;

            // A zero `changeSum` means "compute it". The computation uses `order.ResultSum`, not
            // the overridden `resultSum`, and clamps at 0; for example, payments of 1000 against a
            // ResultSum of 870 give 130, and underpayment gives 0.
            changeSum = (changeSum == 0) ? Math.Max(totalPaymentSum - order.ResultSum, 0) : changeSum;

            // Splits the signed total by its sign. For example, FullSum 500 and resultSum 550 give
            // -50, which becomes discount 0 and markup 50; both values are never positive at the
            // same time.
            decimal discountSum = totalDiscountSum > 0 ? totalDiscountSum : 0;
            decimal markupSum = totalDiscountSum < 0 ? -totalDiscountSum : 0;
            decimal fullSum = order.FullSum;
            decimal resultAmount = resultSum;
            decimal prepaymentSum = order.Payments?.Where(payment => payment.IsPrepay).Sum(payment => payment.Sum) ?? 0m;

            // Items are built before the model is constructed, so any exception thrown while
            // building items prevents the order from being returned.
            OrderItem[] orderItems = MakeOrderItems(order.Items, currencySettings, order);
            return new Models.Order(order.Id, order.Number, MakePrice(discountSum, currencySettings),
                MakePrice(markupSum, currencySettings), MakePrice(prepaymentSum, currencySettings), MakePrice(fullSum, currencySettings),
                MakePrice(resultAmount, currencySettings), MakePrice(changeSum, currencySettings), orderItems.ToArray(), order.Comment);
        }

        /// <summary>
        /// Pairs the two conversions of the same value; both the line prices and the order totals
        /// go through here.
        /// </summary>
        private Price MakePrice(decimal value, ICurrencySettings currencySettings)
        {
            return new Price(decimalToMoneyConverter.Convert(value, currencySettings, false), decimalToMoneyConverter.Convert(value, currencySettings, true));
        }

        /// <summary>
        /// Decides whether smart-grill modifiers (those with a positive default) are shown
        /// compressed. It counts how many sit at their default and how many are at zero, then
        /// delegates to `ModifiersStrings`; the collection is enumerated twice, which is why the
        /// caller passes a materialised list.
        /// </summary>
        private IEnumerable<OrderItem> CompressedModifiers(ICollection<InternalModifier> grp, ICurrencySettings currencySettings)
        {
            int amountCount = 0;
            int smartGrillCount = 0;
            int noOrDefaultAmount = 0;
            int noAmount = 0;

            foreach (var m in grp)
            {
                if (m.SmartGrill && m.DefaultAmount > 0)
                {
                    smartGrillCount++;
                    if (m.Amount == m.DefaultAmount)
                    {
                        noOrDefaultAmount++;
                    }
                    else if (m.Amount == 0)
                    {
                        noAmount++;
                    }
                }

                amountCount++;
            }

            IEnumerable<OrderItem> modifiersStrings;
            // Compressed only when every smart-grill modifier is either at its default or at zero,
            // and the removed ones outnumber the kept ones. For example, three with default 1 and
            // amounts 0, 0, 1 give 2+1==3 and 2>1, so it compresses. With no smart-grill
            // modifiers, the check 0>0 fails and it does not compress.
            if ((noAmount + noOrDefaultAmount) == smartGrillCount && noAmount > noOrDefaultAmount)
            {
                modifiersStrings = ModifiersStrings(grp, true, currencySettings);
                // When every smart-grill modifier was removed, for example three at zero, none of
                // them produce a line in compressed mode, so this single line is appended after
                // the others instead.
                if (noOrDefaultAmount == 0)
                {
                    return modifiersStrings.Concat(new[]
                    {
                        new OrderItem(Guid.Empty, LocalizedStrings.ModifierWithoutDressing, null, null)
                    });
                }
            }
            else
            {
                modifiersStrings = ModifiersStrings(grp, false, currencySettings);
            }

            return modifiersStrings;
        }

        /// <summary>
        /// Classifies each modifier by comparing Amount with DefaultAmount and emits one prefixed,
        /// upper-cased line for it. A modifier that is unchanged and not shown as "only", or that
        /// has both amount and default 0, produces no line. Every line has an empty id, a null
        /// amount and a count of 1.
        /// </summary>
        private IEnumerable<OrderItem> ModifiersStrings(ICollection<InternalModifier> grp, bool compressed,
            ICurrencySettings currencySettings)
        {
            var orderItems = new List<OrderItem>();
            foreach (InternalModifier m in grp)
            {
                bool isSmartGrill = m.SmartGrill;
                // In compressed mode, removals of smart-grill modifiers are not listed one by one;
                // they are conveyed either by the "only" lines or by the appended line from
                // `CompressedModifiers`.
                bool hasRemoveOption = m.DefaultAmount > 0 && m.Amount == 0 && !(compressed && isSmartGrill);
                // The remove and extra cases are split on whether the difference is exactly 1. For
                // example, default 2 and amount 1 is remove-one, while default 4 and amount 1 is
                // remove-many with 3 formatted into the template.
                bool isRemoveManyReq = m.Amount > 0 && m.Amount < m.DefaultAmount && (m.DefaultAmount - m.Amount > 1);
                bool isRemoveOneReq = m.Amount > 0 && m.Amount < m.DefaultAmount && (m.DefaultAmount - m.Amount == 1);
                bool isExtraManyReq = m.DefaultAmount > 0 && m.Amount > m.DefaultAmount && (m.Amount - m.DefaultAmount > 1);
                bool isExtraOneReq = m.DefaultAmount > 0 && m.Amount > m.DefaultAmount && (m.Amount - m.DefaultAmount == 1);
                bool isAddManyReq = m.DefaultAmount == 0 && m.Amount > 1;
                bool isAddOneReq = m.DefaultAmount == 0 && m.Amount == 1;
                // Marks a kept smart-grill modifier in compressed mode, so the screen shows which
                // items remain rather than which were removed.
                bool isSingleReq = m.DefaultAmount > 0 && m.Amount == m.DefaultAmount && compressed && isSmartGrill;
                if (hasRemoveOption ||
                    isSingleReq ||
                    isRemoveManyReq ||
                    isRemoveOneReq ||
                    isExtraManyReq ||
                    isExtraOneReq ||
                    isAddManyReq ||
                    isAddOneReq)
                {
                    var sb = new StringBuilder();
                    // The prefix checks run in a fixed priority order, but the flags computed
                    // above are mutually exclusive, so at most one prefix applies.
                    if (hasRemoveOption)
                    {
                        sb.Append(LocalizedStrings.ModifierPrefixWithout);
                    }
                    else if (isRemoveManyReq)
                    {
                        sb.Append(LocalizedStrings.Format(LocalizedStrings.ModifierPrefixRemoveManyTemplate, m.DefaultAmount - m.Amount));
                    }
                    else if (isRemoveOneReq)
                    {
                        sb.Append(LocalizedStrings.ModifierPrefixRemoveOne);
                    }
                    else if (isExtraManyReq)
                    {
                        sb.Append(LocalizedStrings.Format(LocalizedStrings.ModifierPrefixExtraManyTemplate, m.Amount - m.DefaultAmount));
                    }
                    else if (isExtraOneReq)
                    {
                        sb.Append(LocalizedStrings.ModifierPrefixExtraOne);
                    }
                    else if (isAddManyReq)
                    {
                        sb.Append(LocalizedStrings.Format(LocalizedStrings.ModifierPrefixAddManyTemplate, m.Amount));
                    }
                    else if (isAddOneReq)
                    {
                        sb.Append(LocalizedStrings.ModifierPrefixAddOne);
                    }
                    else if (isSingleReq)
                    {
                        sb.Append(LocalizedStrings.ModifierPrefixOnly);
                    }

                    // Upper-cased with the current culture; the API path already upper-cases names
                    // when it builds them, so this is repeated work there rather than a change.
                    sb.Append(m.Name.ToUpper(System.Globalization.CultureInfo.CurrentCulture));
                    
                    // Only additions and extras carry a price, taken from `m.Sum`; removals and
                    // "only" lines show none.
                    decimal? nullablePrice = null;
                    if (isAddManyReq)
                    {
                        nullablePrice = m.Sum;
                    }
                    else if (isAddOneReq)
                    {
                        nullablePrice = m.Sum;
                    }
                    else if (isExtraManyReq)
                    {
                        nullablePrice = m.Sum;
                    }
                    else if (isExtraOneReq)
                    {
                        nullablePrice = m.Sum;
                    }
                    
                    // The replacement runs on the whole string after upper-casing, so it also
                    // matches text that spans the prefix and the name.
                    orderItems.Add(new OrderItem(
                        Guid.Empty,
                        sb.ToString().Replace(LocalizedStrings.ModifierWithoutDuplicateMarker, LocalizedStrings.ModifierWithoutReplacement),
                        null,
                        (nullablePrice > 0) ? new Price(decimalToMoneyConverter.Convert(nullablePrice.Value, currencySettings, false), decimalToMoneyConverter.Convert(nullablePrice.Value, currencySettings, true)) : null,
                        1));
                }
            }

            return orderItems;
        }

        /// <summary>
        /// Skips deleted items and groups the rest by guest, with groups in order of first
        /// appearance. Within each guest it emits services, then products, then compounds, so the
        /// output follows that type order rather than the original item order.
        /// </summary>
        private OrderItem[] MakeOrderItems(IReadOnlyCollection<IOrderRootItem> orderItems, ICurrencySettings currencySettings, IOrder order)
        {
            if (orderItems == null)
                throw new ArgumentNullException(nameof(orderItems));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            var resultOrderItems = new List<OrderItem>();

            var itemsGroups = orderItems.Where(x => !x.Deleted).GroupBy(x => x.Guest);
            var kitchenOrders = PluginContext.Operations.GetKitchenOrders().Where(x => x.BaseOrderId == order.Id).ToList();

            foreach (var itemsGroup in itemsGroups)
            {
                if (showServices)
                {
                    // Service lines are built from the service name and ResultSum only; services
                    // never get modifier lines.
                    foreach (var serviceItem in itemsGroup.OfType<IOrderServiceItem>())
                    {
                        resultOrderItems.Add(MakeOrderItem(serviceItem, currencySettings));
                    }
                }

                // Затем продукты
                foreach (var productItem in itemsGroup.OfType<IOrderProductItem>())
                {
                    if (logPerformance)
                    {
                        PluginContext.Log.Info("Order item: " + productItem.Product?.Name + " => '" + productItem.Comment?.Comment + "'");
                    }
                    
                    // The comment is percent-unescaped before matching, so an encoded marker still
                    // hides the item. Because `continue` runs before any modifiers are added, a
                    // hidden product's modifiers are dropped along with it.
                    if (isApiMode)
                    {
                        if (productItem?.Comment?.Comment != null)
                        {
                            var comment = System.Uri.UnescapeDataString(productItem.Comment.Comment);
                            if (((productItem.Product?.Name == NoThanksProductToHide) && comment.Contains(NoThanksCommentKeyAndValueToHide)) || 
                                (predefinedCommentKeys.Any(key => comment.Contains(key + predefinedCommentValueToHide))) || 
                                (comment.Contains(ComboComponentCommentMarkerToHide)))
                            {
                                continue;
                            }
                        }
                    }
                    resultOrderItems.Add(MakeOrderItem(productItem, currencySettings));

                    //фильтруем и добавляем модификаторы
                    if (isApiMode)
                    {
                        // Each assigned modifier's default is looked up across these groups with
                        // `First`, so an assigned modifier missing from every group throws
                        // `InvalidOperationException`. The default is multiplied by the product
                        // amount unless the modifier is amount-independent; for example, default 1
                        // and product amount 2 give 2.
                        var availableModifierGroups = productItem.Product.GetGroupModifiers(null);
                        var compressedModifiers = productItem.AssignedModifiers.Select(i => new InternalModifier
                        {
                            Amount = i.Amount,
                            Sum = i.ResultSum,
                            Name = i.Product.Name.ToUpper(),
                            DefaultAmount = availableModifierGroups.SelectMany(mg => mg.Items).First(m => m.Product.Equals(i.Product)).DefaultAmount *
                                            (i.AmountIndependentOfParentAmount
                                                ? 1
                                                : productItem.Amount)
                        }).Concat(productItem.AvailableGroupModifiers.SelectMany(g => g.Items)
                            .Where(i =>
                                i.DefaultAmount > 0
                                && i.HideIfDefaultAmount
                                && !productItem.AssignedModifiers.Any(p => p.Product.Equals(i.Product))
                            )
                            .Select(i => new InternalModifier()
                            {
                                Amount = 0,
                                Name = i.Product.Name.ToUpper(),
                                DefaultAmount = availableModifierGroups.SelectMany(mg => mg.Items).First(m => m.Product.Equals(i.Product)).DefaultAmount *
                                                (i.AmountIndependentOfParentAmount
                                                    ? 1
                                                    : productItem.Amount)
                            }));

                        // Materialised so that the `First` lookups run once and
                        // `CompressedModifiers` can enumerate the same list twice.
                        var modifiersStrings = CompressedModifiers(compressedModifiers.ToList(), currencySettings).ToList();
                        resultOrderItems.AddRange(modifiersStrings);
                    }
                    else
                    {
                        // In the non-API path, the product amount is passed as the parent amount
                        // for per-unit scaling.
                        resultOrderItems.AddRange(MakeModifiers(productItem.AvailableSimpleModifiers, productItem.
                            AssignedModifiers, productItem.AvailableGroupModifiers,
                            currencySettings, productItem.Amount));
                    }
                }

                // Потом - комбо
                foreach (var compoundItem in itemsGroup.OfType<IOrderCompoundItem>())
                {
                    // Compound items get the same comment filter as products, except for the "no
                    // thanks" name check.
                    if (isApiMode && compoundItem != null)
                    {
                        if (compoundItem.Comment?.Comment != null)
                        {
                            var comment = System.Uri.UnescapeDataString(compoundItem.Comment.Comment);
                            if ((predefinedCommentKeys.Any(key => comment.Contains(key + predefinedCommentValueToHide))) || 
                                (comment.Contains(ComboComponentCommentMarkerToHide)))
                            {
                                continue;
                            }
                        }
                    }
                    // The compound header line comes first, followed by modifiers common to the
                    // whole compound.
                    resultOrderItems.Add(MakeOrderItem(compoundItem, currencySettings));
                    resultOrderItems.AddRange(MakeModifiers(compoundItem.AvailableCommonSimpleModifiers,
                        compoundItem.CommonModifiers, compoundItem.AvailableCommonGroupModifiers,
                        currencySettings, compoundItem.Amount));

                    // A two-part compound shows its template name with no price, then each
                    // component with its own price and its modifiers marked as split, which
                    // doubles their amount and count. A single-part compound puts the primary dish
                    // name and price on the header and does not mark its modifiers as split.
                    if (compoundItem.SecondaryComponent != null)
                    {
                        resultOrderItems.Add(MakeOrderItem(compoundItem.PrimaryComponent, currencySettings));
                        resultOrderItems.AddRange(MakeModifiers(compoundItem.AvailableComponentSimpleModifiers, compoundItem.
                            PrimaryComponent.Modifiers, compoundItem.AvailableComponentGroupModifiers,
                            currencySettings, compoundItem.Amount, true));
                        resultOrderItems.Add(MakeOrderItem(compoundItem.SecondaryComponent, currencySettings));
                        resultOrderItems.AddRange(MakeModifiers(compoundItem.AvailableComponentSimpleModifiers, compoundItem.
                            SecondaryComponent.Modifiers, compoundItem.AvailableComponentGroupModifiers,
                            currencySettings, compoundItem.Amount, true));
                    }
                    else
                    {
                        resultOrderItems.AddRange(MakeModifiers(compoundItem.AvailableComponentSimpleModifiers, compoundItem.
                            PrimaryComponent.Modifiers, compoundItem.AvailableComponentGroupModifiers,
                            currencySettings, compoundItem.Amount));
                    }
                }
            }

            return resultOrderItems.ToArray();
        }

        /// <summary>
        /// All four collections are required. The output lists hidden-default group items that were
        /// not assigned first, with zero amount, and then the assigned modifiers, except free ones
        /// that merely repeat their hidden default.
        /// </summary>
        private OrderItem[] MakeModifiers(IReadOnlyCollection<IFixedSimpleModifier> availableSimpleModifiers, IReadOnlyCollection<IOrderModifierItem> assignedModifiers,
            IReadOnlyCollection<IFixedGroupModifier> availableGroupModifiers, ICurrencySettings currencySettings, decimal compoundAmount = 0m, bool isSplitted = false)
        {
            if (availableSimpleModifiers == null)
                throw new ArgumentNullException(nameof(availableSimpleModifiers));

            if (assignedModifiers == null)
                throw new ArgumentNullException(nameof(assignedModifiers));

            if (availableGroupModifiers == null)
                throw new ArgumentNullException(nameof(availableGroupModifiers));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            var resultOrderItems = new List<OrderItem>();

            // Модификаторы с нулевой ценой выводятся первыми
            var zeroAmountModifiers = availableGroupModifiers.SelectMany(g => g.Items).Where(i => i.DefaultAmount > 0 && i.HideIfDefaultAmount && !assignedModifiers.Any(p => p.Product.Equals(i.Product)));

            foreach (var zeroAmountModifier in zeroAmountModifiers.ToList())
            {
                resultOrderItems.Add(MakeOrderItem(zeroAmountModifier, currencySettings, isSplitted));
            }
            

            // потом выводим заказанные
            foreach (var mod in assignedModifiers)
            {
                // Converts to a per-unit amount only when both values exceed 1; for example,
                // compound amount 3 and modifier amount 6 give 2, while modifier amount 1 stays 1.
                var modifierAmount = (compoundAmount > 1 && mod.Amount > 1) ? mod.Amount / compoundAmount : mod.Amount;

                // Skips an assigned, zero-cost group modifier whose per-unit amount equals a
                // hidden default. For example, default 1, compound amount 2 and modifier amount 2
                // give a per-unit amount of 1, which matches and is hidden.
                if (mod.ProductGroup != null && mod.Cost == 0)
                {
                    if (availableGroupModifiers.SelectMany(g => g.Items).Any(i => i.Product.Equals(mod.Product) && (decimal)i.DefaultAmount == modifierAmount && i.HideIfDefaultAmount))
                    {
                        continue;
                    }
                }

                // The free-of-charge amount comes from the matching simple modifier and is 0 when
                // there is no match.
                var freeOfCharge = availableSimpleModifiers.FirstOrDefault(x => x.Product.Equals(mod.Product))?.FreeOfChargeAmount ?? 0;

                resultOrderItems.Add(MakeOrderItem(mod, currencySettings, compoundAmount, isSplitted, freeOfCharge));
            }

            return resultOrderItems.ToArray();
        }

        /// <summary>
        /// Service lines carry no amount; this overload has no `currencySettings` check, and its
        /// only caller has already checked it.
        /// </summary>
        private OrderItem MakeOrderItem(IOrderServiceItem serviceItem, ICurrencySettings currencySettings)
        {
            if (serviceItem == null)
                throw new ArgumentNullException(nameof(serviceItem));

            return new OrderItem(serviceItem.Id, serviceItem.Service.Name, null, MakePrice(serviceItem.ResultSum, currencySettings));
        }

        /// <summary>
        /// The line name is the dish name, followed by a space and the size name when there is a
        /// size. A negative amount is shown as null.
        /// </summary>
        private OrderItem MakeOrderItem(IOrderProductItem orderItemProduct, ICurrencySettings currencySettings)
        {
            if (orderItemProduct == null)
                throw new ArgumentNullException(nameof(orderItemProduct));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            var price = MakePrice(orderItemProduct.ResultSum, currencySettings);
            var dishName = GetDishName(orderItemProduct.Product, orderItemProduct.ProductCustomName);
            var sizeName = orderItemProduct.Size != null ? " " + orderItemProduct.Size.Name : string.Empty;
            var dishNameWithSize = dishName + sizeName;

            return new OrderItem(orderItemProduct.Id, dishNameWithSize, GetCoerceAmount(orderItemProduct.Amount), price, productId: orderItemProduct.Product.Id);
        }

        /// <summary>
        /// When the modifier is amount-independent and the parent amount exceeds 1, its amount is
        /// divided by the parent amount, then doubled for split components. For example, amount 4
        /// with parent 2 gives 2, and split gives 4 with count 2. A non-zero ResultSum, negative
        /// included, gets a price.
        /// </summary>
        private OrderItem MakeOrderItem(IOrderModifierItem orderItemModifier, ICurrencySettings currencySettings,
            decimal parentAmount = 0m, bool isSplitted = false, int zeroPriceAmount = 0)
        {
            if (orderItemModifier == null)
                throw new ArgumentNullException(nameof(orderItemModifier));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            decimal resultSum = orderItemModifier.ResultSum;
            decimal amount = orderItemModifier.Amount;

            if (orderItemModifier.AmountIndependentOfParentAmount && (parentAmount > 1))
            {
                amount = amount / parentAmount;
            }

            if (isSplitted)
            {
                amount = amount * 2;
            }

            var price = (resultSum != 0) ? (MakePrice(resultSum, currencySettings)) : null;

            var count = isSplitted ? 2 : 1;

            var name = orderItemModifier.ProductCustomName ?? orderItemModifier.Product.Name;
            return new OrderItem(orderItemModifier.Id, name, GetCoerceAmount(amount), price, count);
        }

        /// <summary>
        /// Lines for hidden defaults always show the plain product name with amount 0 and no price;
        /// the count is 2 for split components.
        /// </summary>
        private OrderItem MakeOrderItem(IFixedChildModifier zeroAmountModifier, ICurrencySettings currencySettings, bool isSplitted = false)
        {
            if (zeroAmountModifier == null)
                throw new ArgumentNullException(nameof(zeroAmountModifier));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            var count = isSplitted ? 2 : 1;

            return new OrderItem(Guid.Empty, zeroAmountModifier.Product.Name, 0, null, count);
        }

        /// <summary>
        /// `Trim` removes the trailing space left when `Size` is null. The header's price is the
        /// primary component's ResultSum only when there is no secondary component.
        /// </summary>
        private OrderItem MakeOrderItem(IOrderCompoundItem orderCompoundItem, ICurrencySettings currencySettings)
        {
            if (orderCompoundItem == null)
                throw new ArgumentNullException(nameof(orderCompoundItem));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            var dishName = (orderCompoundItem.SecondaryComponent != null)
                ? orderCompoundItem.Template.Name
                : GetDishName(orderCompoundItem.PrimaryComponent.Product, orderCompoundItem.PrimaryComponent.ProductCustomName);

            var price = (orderCompoundItem.SecondaryComponent != null)
                ? null
                : MakePrice(orderCompoundItem.PrimaryComponent.ResultSum, currencySettings);

            return new OrderItem(orderCompoundItem.Id, (dishName + " " + orderCompoundItem.Size?.Name).Trim(), GetCoerceAmount(orderCompoundItem.Amount), price);
        }

        /// <summary>
        /// Component lines carry a price but no amount, and always have a count of 1.
        /// </summary>
        private OrderItem MakeOrderItem(IOrderCompoundItemComponent orderCompoundItemComponent, ICurrencySettings currencySettings)
        {
            if (orderCompoundItemComponent == null)
                throw new ArgumentNullException(nameof(orderCompoundItemComponent));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            var resultSum = orderCompoundItemComponent.ResultSum;
            var dishName = GetDishName(orderCompoundItemComponent.Product, orderCompoundItemComponent.ProductCustomName);

            return new OrderItem(orderCompoundItemComponent.Id, dishName, null, MakePrice(resultSum, currencySettings), 1);
        }

        /// <summary>
        /// Uses the kitchen name when the setting is on and that name is not blank; otherwise the
        /// custom name, then the product name. It returns null when both the custom name and the
        /// product are null.
        /// </summary>
        private string GetDishName(IProduct product, string productCustomName)
        {
            if (useAdaptiveNameForKitchen && !string.IsNullOrWhiteSpace(product?.KitchenName))
                return product.KitchenName;

            return productCustomName ?? product?.Name;
        }

        /// <summary>
        /// Zero is kept as an amount, while negative amounts become null so that no amount is shown
        /// for them.
        /// </summary>
        private decimal? GetCoerceAmount(decimal amount)
        {
            return (amount >= 0) ? amount : (decimal?)null;
        }
    }
}
