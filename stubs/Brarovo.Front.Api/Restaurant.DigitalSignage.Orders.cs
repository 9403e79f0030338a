// Stand-in for the host program behind the SDK, the order parts the customer screen plug-in (005) reads and edits:
// guests, product, modifier, compound and service items, deleted items, discounts and selective discounts, payments
// on the pay screen, delivery and kitchen orders, the stop list, product sizes and allergens, the screens, the
// current order's editor and the notifications raised as the state changes. FrontHost's commands drive it
// (Host.DigitalSignage.cs); sums are recounted after each change.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.OperationContexts;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Stub
{
    public sealed class ProductSize : IProductSize
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The scale of a product with sizes.</summary>
    public sealed class ProductScale : IProductScale
    {
        public Guid Id { get; set; }
        public List<ProductSize> Sizes { get; set; }
    }

    public sealed class AllergenGroup : IAllergenGroup
    {
        public string Name { get; set; }
    }

    public sealed class ProductGroup : IProductGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A modifier of a group: the product (by id in restaurant.json) and its default amount.</summary>
    public sealed class FixedChildModifier : IFixedChildModifier
    {
        public Guid ProductId { get; set; }
        [JsonIgnore] public IProduct Product { get; set; }
        public int DefaultAmount { get; set; }
        public bool HideIfDefaultAmount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
    }

    public sealed class FixedGroupModifier : IFixedGroupModifier
    {
        public ProductGroup ProductGroup { get; set; }
        public int MinimumAmount { get; set; }
        public List<FixedChildModifier> Items { get; set; } = new List<FixedChildModifier>();
        IProductGroup IFixedGroupModifier.ProductGroup => ProductGroup;
        IReadOnlyList<IFixedChildModifier> IFixedGroupModifier.Items => Items;
    }

    /// <summary>A product's sizes, allergen groups and group modifiers; a payment type's discount type; a discount's percent.</summary>
    public sealed partial class NamedItem
    {
        public List<ProductSize> Sizes { get; set; } = new List<ProductSize>();
        public List<string> Allergens { get; set; } = new List<string>();
        public List<FixedGroupModifier> GroupModifiers { get; set; } = new List<FixedGroupModifier>();
        public NamedItem DiscountType { get; set; }
        /// <summary>Percent of the sum a discount takes off (negative: an increase) unless it is a flexible sum.</summary>
        public decimal Percent { get; set; }
    }

    public sealed class ItemComment : IComment
    {
        public string Comment { get; set; }
    }

    /// <summary>How an item was deleted: here always by the cashier.</summary>
    public sealed class DeletionMethod : IDeletionMethod
    {
    }

    public sealed class OrderModifierItem : IOrderModifierItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public string ProductCustomName { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal PayableAmount => Amount;
        public decimal Price { get; set; }
        public decimal ResultSum => Amount * Price;
        public decimal Cost => ResultSum;
        public IProductGroup ProductGroup { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        public bool Deleted { get; set; }
    }

    public sealed class Service : IService
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class CompoundTemplate : IOrderCompoundItemTemplate
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    /// <summary>A half (or the whole) of a compound item, at its share of the product's price.</summary>
    public sealed class OrderCompoundItemComponent : IOrderCompoundItemComponent
    {
        public OrderCompoundItemComponent() { }

        /// <summary>A half of a compound item, at half its product's price.</summary>
        public OrderCompoundItemComponent(IProduct product, decimal amount)
        {
            Product = product;
            Price = product.Price / 2;
            Amount = amount;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public string ProductCustomName { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal ResultSum => Amount * Price;
        public List<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public sealed class OrderCompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public DateTime? PrintTime { get; set; }
        public IGuest Guest { get; set; }
        public decimal Amount { get; set; } = 1;
        public IComment Comment { get; set; }
        public IOrderCompoundItemTemplate Template { get; set; }
        public IProductSize Size { get; set; }
        public OrderCompoundItemComponent PrimaryComponent { get; set; }
        public OrderCompoundItemComponent SecondaryComponent { get; set; }
        public List<IOrderModifierItem> CommonModifiers { get; } = new List<IOrderModifierItem>();
        IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        IOrderCompoundItemComponent IOrderCompoundItem.SecondaryComponent => SecondaryComponent;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
        public IReadOnlyList<IFixedSimpleModifier> AvailableCommonSimpleModifiers { get; } = new IFixedSimpleModifier[0];
        public IReadOnlyList<IFixedGroupModifier> AvailableCommonGroupModifiers { get; } = new IFixedGroupModifier[0];
        public IReadOnlyList<IFixedSimpleModifier> AvailableComponentSimpleModifiers { get; } = new IFixedSimpleModifier[0];
        public IReadOnlyList<IFixedGroupModifier> AvailableComponentGroupModifiers { get; } = new IFixedGroupModifier[0];
    }

    /// <summary>
    /// A discount on an order: on the whole order, on chosen items (selective), or a flexible sum, which may be
    /// spread over items.
    /// </summary>
    public sealed class OrderDiscount : IDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
        public decimal? FlexibleSum { get; set; }
        public List<Guid> ItemIds { get; set; }
        public Dictionary<Guid, decimal> ItemSums { get; set; }
        public decimal Sum { get; set; }
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; }
    }

    public sealed class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Guid BaseOrderId { get; set; }
        public ConcurrentDictionary<string, string> ExternalData { get; } = new ConcurrentDictionary<string, string>();
    }

    /// <summary>The order's edit screen.</summary>
    public sealed class OrderScreen : IScreenWithOrder
    {
        public IOrder Order { get; set; }
    }

    public sealed class OpenCafeSessionScreen : IOpenCafeSessionScreen
    {
    }

    /// <summary>A screen without an order (the orders list).</summary>
    public sealed class MainScreen : IScreen
    {
    }

    public sealed class PaymentScreenUpdatedContext : IPaymentScreenUpdatedContext
    {
        public Guid? OrderId { get; set; }
        public IReadOnlyList<IPaymentItem> Payments { get; set; }
    }

    public sealed partial class Restaurant
    {
        private readonly ConcurrentDictionary<Guid, KitchenOrder> kitchenOrders = new ConcurrentDictionary<Guid, KitchenOrder>();

        /// <summary>Products whose selling the stop list restricts.</summary>
        public List<Guid> StopList { get; set; } = new List<Guid>();
        public int CafeSessionNumber { get; set; }
        /// <summary>The terminal the next order changes are made on (the host terminal unless set).</summary>
        [JsonIgnore] public Guid? EditingTerminalId { get; set; }
        [JsonIgnore] public Order CurrentOrder => (CurrentScreen as IScreenWithOrder)?.Order as Order;

        [OnDeserialized]
        private void ResolveModifierProducts(StreamingContext context)
        {
            foreach (var modifier in Products.SelectMany(x => x.GroupModifiers).SelectMany(x => x.Items))
                modifier.Product = Products.Single(x => x.Id == modifier.ProductId);
        }

        /// <summary>A new order on a table with its guests, shown on its edit screen.</summary>
        public Order OpenOrder(Order order, int guests)
        {
            order.LastChangedTerminalId = EditingTerminalId ?? HostTerminalId;
            for (var i = 1; i <= guests; i++)
                order.Guests.Add(new Guest { Name = $"Guest {i}" });
            AddOrder(order);
            ShowScreen(new OrderScreen { Order = order });
            return order;
        }

        /// <summary>Changes an order as the terminal does, recounts its sums and tells the plug-ins.</summary>
        public void EditOrder(IOrder order, Action<Order> change) => Change(order, x =>
        {
            change(x);
            x.LastChangedTerminalId = EditingTerminalId ?? HostTerminalId;
            Recount(x);
        });

        public OrderProductItem NewProductItem(decimal amount, IProduct product, IGuest guest, IProductSize size = null) => new OrderProductItem
        {
            Product = product, Price = product.Price, Amount = amount, Guest = guest, Size = size,
            AvailableGroupModifiers = product.GetGroupModifiers(size),
        };

        public static OrderModifierItem NewModifierItem(decimal amount, IProduct product, IProductGroup group, OrderProductItem item) => new OrderModifierItem
        {
            Product = product, Price = product.Price, Amount = amount, ProductGroup = group,
            AmountIndependentOfParentAmount = item?.AvailableGroupModifiers.SelectMany(x => x.Items).FirstOrDefault(x => x.Product == product)?.AmountIndependentOfParentAmount ?? false,
        };

        /// <summary>Full sum of the live items; each discount's sum from its items, flexible sum or percent; the result.</summary>
        private static void Recount(Order order)
        {
            var live = order.Items.Where(x => !x.Deleted).ToList();
            decimal Modifiers(IEnumerable<IOrderModifierItem> modifiers) => modifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);
            decimal Sum(IOrderRootItem item)
            {
                switch (item)
                {
                    case IOrderProductItem product: return product.ResultSum + Modifiers(product.AssignedModifiers);
                    case IOrderServiceItem service: return service.ResultSum;
                    case IOrderCompoundItem compound:
                        return new[] { compound.PrimaryComponent, compound.SecondaryComponent }.Where(c => c != null).Sum(c => c.ResultSum + Modifiers(c.Modifiers))
                            + Modifiers(compound.CommonModifiers);
                    default: return 0;
                }
            }
            order.FullSum = live.Sum(Sum);
            foreach (var discount in order.Discounts.OfType<OrderDiscount>())
            {
                var items = discount.ItemIds == null ? live : live.Where(x => discount.ItemIds.Contains(x.Id)).ToList();
                discount.Sum = discount.ItemSums != null ? discount.ItemSums.Where(x => live.Any(i => i.Id == x.Key)).Sum(x => x.Value)
                    : discount.FlexibleSum ?? Math.Round(items.Sum(Sum) * ((discount.DiscountType as NamedItem)?.Percent ?? 0) / 100m, 2);
            }
            order.ResultSum = order.FullSum - order.Discounts.OfType<OrderDiscount>().Sum(x => x.Sum);
        }

        private static OrderDiscount Discount(Order order, IDiscountType type)
        {
            var discount = order.Discounts.OfType<OrderDiscount>().FirstOrDefault(x => x.DiscountType.Id == type.Id);
            if (discount == null)
                order.Discounts.Add(discount = new OrderDiscount { DiscountType = type });
            return discount;
        }

        public static void AddDiscount(Order order, IDiscountType type) => Discount(order, type);

        public static void RemoveDiscount(Order order, IDiscountType type) => order.Discounts.RemoveAll(x => x.DiscountType.Id == type.Id);

        public static void AddFlexibleSumDiscount(Order order, IDiscountType type, decimal sum) => Discount(order, type).FlexibleSum = sum;

        /// <summary>A selective discount on these items with these sums; on no item it is taken off the order.</summary>
        public static void ChangeSelectiveDiscount(Order order, IDiscountType type, List<(Guid, decimal)> sums)
        {
            if (sums.Count == 0)
                RemoveDiscount(order, type);
            else
                Discount(order, type).ItemSums = sums.GroupBy(x => x.Item1).ToDictionary(x => x.Key, x => x.Sum(s => s.Item2));
        }

        /// <summary>A selective discount on these items; on no item it is taken off the order.</summary>
        public static void ChangeSelectiveDiscount(Order order, IDiscountType type, List<IOrderProductItem> items)
        {
            if (items.Count == 0)
                RemoveDiscount(order, type);
            else
                Discount(order, type).ItemIds = items.Select(x => x.Id).ToList();
        }

        /// <summary>
        /// A paid prepayment, or a payment chosen on the pay screen: kept on the order, then the pay screen and any
        /// change are told.
        /// </summary>
        public void AddPayment(Order order, NamedItem type, decimal sum, bool prepay)
        {
            EditOrder(order, x => x.Payments.Add(new PaymentItem { Type = type, Sum = sum, IsPrepay = prepay, Status = prepay ? PaymentStatus.Paid : PaymentStatus.New }));
            if (prepay)
                return;
            PaymentScreenSubject.OnNext((new PaymentScreenUpdatedContext { OrderId = order.Id, Payments = order.Payments.Where(x => !x.IsPrepay).ToList() }, null));
            var change = order.Payments.Sum(x => x.Sum) - order.ResultSum;
            if (change > 0)
                ChangeSumSubject.OnNext(change);
        }

        /// <summary>Pays the order with its payments: they are paid, the order billed and closed.</summary>
        public void CloseOrder(Order order) => EditOrder(order, x =>
        {
            if (x.Payments.Sum(p => p.Sum) < x.ResultSum)
                throw new ConstraintViolationException($"Order {x.Number} is not fully paid");
            x.Payments.ForEach(p => p.Status = PaymentStatus.Paid);
            x.BillTime = x.BillTime ?? DateTime.Now;
            x.CloseTime = DateTime.Now;
            x.Status = OrderStatus.Closed;
        });

        public void ChangeCurrency(string shortName)
        {
            CurrencySettings = new CurrencySettings { ShortName = shortName };
            RestaurantSubject.OnNext(this);
        }

        private KitchenOrder KitchenOrderOf(IOrder order) => kitchenOrders.GetOrAdd(order.Id, id => new KitchenOrder { BaseOrderId = id });

        /// <summary>The editing calls TryEditCurrentOrder hands to its callback, on the restaurant's state.</summary>
        private sealed class OrderEditor : IOperationServiceEditor
        {
            private readonly Restaurant restaurant;

            public OrderEditor(Restaurant restaurant) => this.restaurant = restaurant;

            public IProduct GetProductById(Guid id) => restaurant.GetProductById(id);
            public ICredentials GetDefaultCredentials() => new Credentials(restaurant.Users.First());
            public ICredentials AuthenticateByPin(string pin) => restaurant.AuthenticateByPin(pin);
            public void AddNotificationMessage(string message, string source) => restaurant.AddNotificationMessage(message, source);
            public IEditSession CreateEditSession() => restaurant.CreateEditSession();

            public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest, ICredentials credentials = null)
            {
                Check(credentials, null);
                var item = restaurant.NewProductItem(amount, product, guest);
                restaurant.EditOrder(order, x => x.Items.Add(item));
                return item;
            }

            public void SubmitChanges(IEditSession session, ICredentials credentials)
            {
                Check(credentials, null);
                ((EditSession)session).Submit();
            }

            public void ChangeSelectiveDiscount(List<(Guid, decimal)> items, IOrder order, IDiscountType discountType, ICredentials credentials)
            {
                Check(credentials, null);
                restaurant.EditOrder(order, x => Restaurant.ChangeSelectiveDiscount(x, discountType, items));
            }

            public void ChangeSelectiveDiscount(IOrder order, IDiscountType discountType, List<IOrderProductItem> productItems, List<IOrderProductItem> removedItems, object details, ICredentials credentials)
            {
                Check(credentials, null);
                restaurant.EditOrder(order, x => Restaurant.ChangeSelectiveDiscount(x, discountType, productItems));
            }
        }
    }
}
