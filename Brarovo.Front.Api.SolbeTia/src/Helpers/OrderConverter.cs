/*
 * Builds the plugin's Order model from a front order and flattens its line items into a list.
 * ConvertToOrder copies the header fields and, when includeItems is true, calls GetOrderItems,
 * which sends each non-deleted root item to a product, compound or service converter according to
 * its kind. A compound item expands into one entry for each component it has, and each entry
 * carries shared Compound info. Every converter passes modifiers through GetModifiers, which drops
 * deleted ones and accepts a null list.
 */
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.Data.Organization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.SolbeTia.Helpers
{
    public static class OrderConverter
    {
        private static readonly PluginLogger _logger = new PluginLogger("OrderConverter");

        /// <summary>
        /// When includeItems is false, items is left null rather than an empty list, so consumers
        /// must handle both.
        /// </summary>
        public static Order ConvertToOrder(IOrder a, IPointOfSale pos = null, bool includeItems = true)
        {
            _ = a.CustomerIds.Select(x => PluginContext.Operations.GetClientById(x)).FirstOrDefault();
            _ = SolbeTia.PaymentType;
            // Times use a fixed format with no offset, so 2:05 PM becomes ...T14:05:00. sum is
            // ResultSum with the fraction cut toward zero (1234.99 becomes 1234), while unPaid
            // keeps the fraction, so 1234.99 with 1000 paid gives 234.99. Discount sums are
            // negated so they read as reductions. tableNumber is the first table's number, or ""
            // when there are no tables. duration is measured against the local clock at the moment
            // of conversion.
            Order order = new Order
            {
                orderId = a.Id.ToString(),
                number = a.Number,
                status = a.Status.ToString(),
                createdAt = a.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                closeTime = a.CloseTime?.ToString("yyyy-MM-ddTHH:mm:ss"),
                waiter = a.Waiter is not null
                    ? new Waiter
                    {
                        id = a.Waiter.Id,
                        name = a.Waiter.Name,
                        phone = a.Waiter.CellPhone
                    }
                    : null,
                tables = a.Tables.Select(x => x.Id),
                tableNumber = a.Tables.FirstOrDefault()?.Number.ToString() ?? "",
                total = a.FullSum,
                sum = Math.Truncate(a.ResultSum),
                items = includeItems ? GetOrderItems(a, a.Items, pos) : null,
                discounts = a.AppliedDiscounts.Select(x =>
                    new Discount
                    {
                        discountType = x.Discount.DiscountType.Name.ToString(),
                        sum = -x.DiscountSum
                    }).ToList(),
                service = 0,
                tips = 0,
                unPaid = a.ResultSum - a.ProcessedPaymentsSum,
                isReserve = a.Reserve is not null,
                duration = DateTime.Now.Subtract(a.OpenTime)
            };
            return order;
        }

        /// <summary>
        /// Skips deleted roots and keeps the input order; an item of none of the three kinds is
        /// logged and dropped, and a compound root may add zero, one or two entries.
        /// </summary>
        public static List<Item> GetOrderItems(IOrder order,
            IReadOnlyList<IOrderRootItem> items,
            IPointOfSale pos = null)
        {
            var result = new List<Item>();

            foreach (var item in items)
            {
                if (item.Deleted) continue;

                // The checks run in this order and stop at the first match, so an item that
                // implements several of these interfaces is converted only as the first one.
                if (item is IOrderProductItem)
                {
                    result.Add(ConvertProductItem(item as IOrderProductItem));
                    continue;
                }
                
                if (item is IOrderCompoundItem)
                {
                    result.AddRange(ConvertCompoundItems(item as IOrderCompoundItem));
                    continue;
                }

                if (item is IOrderServiceItem)
                {
                    result.Add(ConvertServiceItem(item as IOrderServiceItem));
                    continue;
                }

                _logger.InfoOrder($"Item type is not supported: {item.Id} {item.GetType().FullName}", order, "GetOrderItems");
            }

            return result;
        }

        /// <summary>
        /// discount is the list value minus the result: price 150, amount 2 and ResultSum 270 give
        /// discount 30 and sum 270.
        /// </summary>
        private static Item ConvertProductItem(IOrderProductItem product)
        {
            var res = new Item
            {
                @type = "Product",
                positionId = product.Id.ToString(),
                productId = product.Product.Id.ToString(),
                name = product.Product.Name,
                qty = product.Amount,
                price = product.Price,
                discount = product.Price * product.Amount - product.ResultSum,
                sum = product.ResultSum,
                appliedModifiers = new List<Item>()
            };

            foreach (var modifierItem in GetModifiers(product.AssignedModifiers))
            {
                res.appliedModifiers.Add(ConvertModifier(modifierItem));
            }

            return res;
        }

        /// <summary>
        /// With neither component present it logs a warning and returns an empty list; otherwise
        /// the primary entry comes before the secondary one.
        /// </summary>
        private static List<Item> ConvertCompoundItems(IOrderCompoundItem compoundItem)
        {
            var res = new List<Item>();

            if (compoundItem.PrimaryComponent == null && compoundItem.SecondaryComponent == null)
            {
                _logger.Warn($"Compound item {compoundItem.Id} has no components");
                return res;
            }

            if (compoundItem.PrimaryComponent != null)
            {
                res.Add(ConvertCompoundItem(compoundItem, compoundItem.PrimaryComponent, true));
            }
            if (compoundItem.SecondaryComponent != null)
            {
                res.Add(ConvertCompoundItem(compoundItem, compoundItem.SecondaryComponent, false));
            }

            return res;
        }

        /// <summary>
        /// qty comes from the compound root, so both halves report the same amount, while price and
        /// discount use the component's own figures: price 300, amount 1 and ResultSum 250 give
        /// discount 50. The component's modifiers go into appliedModifiers, and the root's common
        /// modifiers go into compound.
        /// </summary>
        private static CompoundItem ConvertCompoundItem(IOrderCompoundItem compoundItem, IOrderCompoundItemComponent component, bool isPrimary)
        {
            var res = new CompoundItem
            {
                @type = "Compound",
                positionId = component.Id.ToString(),
                productId = component.Product.Id.ToString(),
                name = component.Product.Name,
                qty = compoundItem.Amount,
                price = component.Price,
                discount = component.Price * compoundItem.Amount - component.ResultSum,
                sum = component.ResultSum,
                appliedModifiers = new List<Item>(),
                compound = GetCompoundInfo(compoundItem, isPrimary)
            };
            foreach (var modifierItem in GetModifiers(component.Modifiers))
            {
                res.appliedModifiers.Add(ConvertModifier(modifierItem));
            }

            return res;
        }
        /// <summary>
        /// A new Compound is built for each component, so the primary and secondary entries each
        /// hold their own converted copy of the root's common modifiers.
        /// </summary>
        private static Compound GetCompoundInfo(IOrderCompoundItem compoundItem, bool isPrimary)
        {
            return new Compound
            {
                positionId = compoundItem.Id.ToString(),
                templateId = compoundItem.Template?.Id.ToString(),
                name = GetCompoundItemName(compoundItem),
                qty = compoundItem.Amount,
                isPrimary = isPrimary,
                appliedModifiers = GetModifiers(compoundItem.CommonModifiers).Select(ConvertModifier).ToList()
            };
        }
        /// <summary>
        /// Uses the template name first, then the primary component's product name, then the
        /// secondary's, and returns null if all are missing.
        /// </summary>
        private static string GetCompoundItemName(IOrderCompoundItem compoundItem)
        {
            return compoundItem.Template?.Name ?? compoundItem.PrimaryComponent?.Product.Name ?? compoundItem.SecondaryComponent?.Product.Name;
        }
        private static Item ConvertModifier(IOrderModifierItem modifier)
        {
            return new Item
            {
                positionId = modifier.Id.ToString(),
                productId = modifier.Product.Id.ToString(),
                name = modifier.Product.Name,
                qty = modifier.Amount,
                freeOfCharge = modifier.Amount - modifier.PayableAmount,
                price = modifier.Price,
                sum = modifier.ResultSum,
                discount = modifier.Price * modifier.PayableAmount - modifier.ResultSum,
            };
        }

        /// <summary>
        /// A service always counts as one unit, so discount comes straight from Cost: Cost 500 and
        /// ResultSum 450 give 50. productId is null when no Service is linked.
        /// </summary>
        private static Item ConvertServiceItem(IOrderServiceItem serviceItem)
        {
            var res = new Item
            {
                @type = "Service",
                positionId = serviceItem.Id.ToString(),
                productId = serviceItem.Service?.Id.ToString(),
                name = GetServiceName(serviceItem),
                qty = 1,
                price = serviceItem.Cost,
                discount = serviceItem.Cost - serviceItem.ResultSum,
                sum = serviceItem.ResultSum,
                appliedModifiers = new List<Item>(),
            };
            return res;
        }

        /// <summary>
        /// A custom name that is not blank takes priority over the linked service's name.
        /// </summary>
        private static string GetServiceName(IOrderServiceItem serviceItem)
        {
            if (!string.IsNullOrWhiteSpace(serviceItem.ServiceCustomName))
                return serviceItem.ServiceCustomName;

            return serviceItem.Service?.Name;
        }

        private static IEnumerable<IOrderModifierItem> GetModifiers(IReadOnlyList<IOrderModifierItem> modifiers)
        {
            if (modifiers is null)
            {
                return Enumerable.Empty<IOrderModifierItem>();
            }

            return modifiers.Where(m => !m.Deleted);
        }

        /// <summary>
        /// Maps each element of the request's "status" token to an OrderStatus and yields nothing
        /// when the key is absent. Unknown text maps to New and repeats are yielded again, so
        /// ["bill","x","bill"] gives Bill, New, Bill. As an iterator, it does no work until it is
        /// enumerated.
        /// </summary>
        private static IEnumerable<OrderStatus> GetOrderStatusesFromString(WebSocketRequest request)
        {
            var dataToken = request.data.GetValue("status");
            if (dataToken == null)
            {
                yield break;
            }

            foreach (var i in (IEnumerable<JToken>)dataToken)
            {
                switch (i.ToString())
                {
                    case "new":
                        yield return OrderStatus.New;
                        break;
                    case "bill":
                        yield return OrderStatus.Bill;
                        break;
                    case "deleted":
                        yield return OrderStatus.Deleted;
                        break;
                    case "closed":
                        yield return OrderStatus.Closed;
                        break;
                    default:
                        yield return OrderStatus.New;
                        break;
                }
            }
        }
    }
}
