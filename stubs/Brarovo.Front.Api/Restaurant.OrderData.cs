// Stand-in for the host program behind the SDK: orders (products and external data), custom data and the
// registered cheque task processors of the in-memory restaurant; FrontHost's commands create and print them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Editors;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Stub
{
    public sealed class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<NamedItem> Items { get; set; } = new List<NamedItem>();
        public ConcurrentDictionary<string, string> ExternalData { get; } = new ConcurrentDictionary<string, string>();
    }

    public sealed partial class Restaurant : IIntegrationService
    {
        private readonly ConcurrentDictionary<Guid, Order> orders = new ConcurrentDictionary<Guid, Order>();
        private readonly ConcurrentDictionary<string, string> customData = new ConcurrentDictionary<string, string>();
        private readonly List<IChequeTaskProcessor> chequeTaskProcessors = new List<IChequeTaskProcessor>();

        [JsonIgnore] public IEnumerable<Order> Orders => orders.Values;
        [JsonIgnore] public IReadOnlyList<IChequeTaskProcessor> ChequeTaskProcessors { get { lock (chequeTaskProcessors) return chequeTaskProcessors.ToList(); } }

        public Order CreateOrder(IEnumerable<NamedItem> products)
        {
            var order = new Order { Id = Guid.NewGuid(), Number = ++OrderCounter, Items = products.ToList() };
            orders[order.Id] = order;
            return order;
        }

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new ArgumentException($"Order {orderId} not found");

        public IOrder TryGetOrderById(Guid orderId) => orders.TryGetValue(orderId, out var order) ? order : null;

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

        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginData")).FullName;

        /// <summary>Changes orders at once: the stand-in has no other session that could conflict with it.</summary>
        private sealed class EditSession : IEditSession
        {
            public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order) => ((Order)order).ExternalData[key] = item.Value;
        }
    }
}
