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
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; } = new IOrderModifierItem[0];
        public IReadOnlyList<IFixedSimpleModifier> AvailableSimpleModifiers { get; } = new IFixedSimpleModifier[0];
        public IReadOnlyList<IFixedGroupModifier> AvailableGroupModifiers { get; } = new IFixedGroupModifier[0];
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

        public IEditSession CreateEditSession() => new EditSession();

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
        /// Changes orders at once: the stand-in has no other session that could conflict with it. It keeps external
        /// data; items and discounts are not kept yet.
        /// </summary>
        private sealed class EditSession : IEditSession
        {
            public bool HasChanges => false;
            public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order) => ((Order)order).ExternalData[key] = item.Value;
            public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest) => throw new NotSupportedException();
            public IOrderModifierItem AddOrderModifierItem(decimal amount, IProduct product, IProductGroup productGroup, IOrder order, IOrderProductItem productItem) => throw new NotSupportedException();
            public void ChangeSelectiveDiscount(List<(Guid, decimal)> items, IOrder order, IDiscountType discountType) => throw new NotSupportedException();
            public void ChangeSelectiveDiscount(IOrder order, IDiscountType discountType, List<IOrderProductItem> productItems, List<IOrderProductItem> removedItems, object details) => throw new NotSupportedException();
            public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order) => throw new NotSupportedException();
            public void AddDiscount(IDiscountType discountType, IOrder order) => throw new NotSupportedException();
        }
    }
}
