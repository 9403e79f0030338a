// Stand-in for the host program behind the SDK: order products and external data, custom data and the
// registered cheque task processors of the in-memory restaurant (orders: Restaurant.SolbeTia.cs);
// FrontHost's commands create and print them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Editors;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Stub
{
    /// <summary>A product on an order, one of it at its price.</summary>
    public sealed class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public DateTime? PrintTime { get; set; }
        public IGuest Guest { get; set; }
        public IProduct Product { get; set; }
        public string ProductCustomName { get; set; }
        public IProductSize Size { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal Price { get; set; }
        public decimal ResultSum => Amount * Price;
        public IComment Comment { get; set; }
        public IDeletionMethod DeletionMethod { get; set; }
        public List<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
        public IReadOnlyList<IFixedSimpleModifier> AvailableSimpleModifiers { get; } = new IFixedSimpleModifier[0];
        public IReadOnlyList<IFixedGroupModifier> AvailableGroupModifiers { get; set; } = new IFixedGroupModifier[0];
    }

    public sealed partial class Restaurant
    {
        private readonly ConcurrentDictionary<string, string> customData = new ConcurrentDictionary<string, string>();
        private readonly List<IChequeTaskProcessor> chequeTaskProcessors = new List<IChequeTaskProcessor>();

        [JsonIgnore] public IReadOnlyList<IChequeTaskProcessor> ChequeTaskProcessors { get { lock (chequeTaskProcessors) return chequeTaskProcessors.ToList(); } }

        public Order CreateOrder(IEnumerable<NamedItem> products)
        {
            var items = products.Select(x => new OrderProductItem { Product = x, Price = x.Price }).ToList();
            var sum = items.Sum(x => x.ResultSum);
            return AddOrder(new Order { Items = items.ToList<IOrderRootItem>(), FullSum = sum, ResultSum = sum });
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key) => ((Order)order).ExternalData.TryGetValue(key, out var value) ? value : null;

        public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials)
        {
            Check(credentials, null);
            ((Order)order).ExternalData[key] = item.Value;
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public IReadOnlyDictionary<string, string> GetAllCustomData() => new Dictionary<string, string>(customData);

        public string TryGetCustomData(string key) => customData.TryGetValue(key, out var value) ? value : null;

        public void AddOrUpdateCustomData(string key, string value) => customData[key] = value;

        public bool TryRemoveCustomData(string key) => customData.TryRemove(key, out _);

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            lock (chequeTaskProcessors) chequeTaskProcessors.Add(processor);
            return Disposable.Create(() => { lock (chequeTaskProcessors) chequeTaskProcessors.Remove(processor); });
        }

        /// <summary>
        /// Keeps external data on the order at once: the stand-in has no other session that could conflict with it.
        /// Items and discounts wait for SubmitChanges, which makes them on each order in one change.
        /// </summary>
        private sealed class EditSession : IEditSession
        {
            private readonly Restaurant restaurant;
            private readonly List<(IOrder Order, Action<Order> Change)> changes = new List<(IOrder, Action<Order>)>();

            public EditSession(Restaurant restaurant) => this.restaurant = restaurant;

            public bool HasChanges => changes.Count > 0;
            public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order) => ((Order)order).ExternalData[key] = item.Value;

            public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest)
            {
                var item = restaurant.NewProductItem(amount, product, guest);
                changes.Add((order, x => x.Items.Add(item)));
                return item;
            }

            public IOrderModifierItem AddOrderModifierItem(decimal amount, IProduct product, IProductGroup productGroup, IOrder order, IOrderProductItem productItem)
            {
                var modifier = NewModifierItem(amount, product, productGroup, (OrderProductItem)productItem);
                changes.Add((order, x => ((OrderProductItem)productItem).Modifiers.Add(modifier)));
                return modifier;
            }

            public void ChangeSelectiveDiscount(List<(Guid, decimal)> items, IOrder order, IDiscountType discountType) => changes.Add((order, x => Restaurant.ChangeSelectiveDiscount(x, discountType, items.ToList())));
            public void ChangeSelectiveDiscount(IOrder order, IDiscountType discountType, List<IOrderProductItem> productItems, List<IOrderProductItem> removedItems, object details) => changes.Add((order, x => Restaurant.ChangeSelectiveDiscount(x, discountType, productItems.ToList())));
            public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order) => changes.Add((order, x => Restaurant.AddFlexibleSumDiscount(x, discountType, sum)));
            public void AddDiscount(IDiscountType discountType, IOrder order) => changes.Add((order, x => Restaurant.AddDiscount(x, discountType)));

            public void Submit()
            {
                foreach (var order in changes.GroupBy(x => x.Order.Id))
                    restaurant.EditOrder(order.First().Order, x => { foreach (var change in order) change.Change(x); });
                changes.Clear();
            }
        }
    }
}
