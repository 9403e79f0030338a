/*
 * Stores two kinds of plugin custom data: transaction requests kept as JSON under their order
 * Guid, and one JSON list of offer codes kept under a fixed key. AddData drops the oldest
 * parseable transaction entries by created time before writing a new one, and GetData reads one
 * back. AddOfferToList and RemoveOfferFromList rewrite the offer list under a shared lock. Each
 * added offer starts a background poll that calls RemoveOfferFromList once its order is closed,
 * deleted or not found, and that call removes the offer only when the setting allows it.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.MOPLoyaltyPlugin.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public static class SyncStorage
    {
        /// <summary>
        /// Key of the offer list; inside AddData and GetData the Guid parameter named id hides this
        /// field.
        /// </summary>
        static string id = "Brarovo.Front.Api.SelnoviaPlugin.OfferList";

        private static readonly object offerListLock = new object();

        public static void AddData(Guid id, TransactionRequest request)
        {
            int max_count = 1020;

            var items = PluginContext.Operations.GetAllCustomData().Values.ToList();
            var remove_ids = items.Select(a => 
            {
                try
                {
                    return JsonConvert.DeserializeObject<TransactionListElement>(a);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    return null;
                }
            })
                .Where(a=> a != null)
                .OrderBy(a=> a.created).Take(items.Count - max_count + 1).Select(a => a.orderId);

            foreach(var a in remove_ids.ToList())
            {
                PluginContext.Log.Info("Delete " + a);
                PluginContext.Operations.TryRemoveCustomData(a.ToString());
            }

            PluginContext.Log.Info("Add " + id);
            // Keyed by the order Guid, so adding again for the same order overwrites the earlier
            // entry.
            PluginContext.Operations.AddOrUpdateCustomData(id.ToString(), JsonConvert.SerializeObject(new TransactionListElement() { request = request, created = DateTime.Now, orderId = id}));
        }

        public static void ClearOfferList()
        {
            foreach(var k in PluginContext.Operations.GetAllCustomData().Keys.Where(k => k == id).ToList())
            {
                PluginContext.Operations.TryRemoveCustomData(k);
            }
        }
		
		public static TransactionRequest GetData(Guid id)
		{
			var raw = PluginContext.Operations.TryGetCustomData(id.ToString());
            PluginContext.Log.Info("Custom data for " + id + "\r\n" + raw);

            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<TransactionListElement>(raw)?.request;
        }

        public static void AddOfferToList(string qr, Guid orderId)
        {
            PluginContext.Log.Info("Add offer " + qr);
            // The read, change and write of the list happen under one lock so that concurrent add
            // and remove calls in this class don't overwrite each other's changes.
            lock (offerListLock)
            {
                var list = GetOfferList();
                list.Add(qr);
                // Distinct keeps each code once even when the same offer is added twice.
                list = list.Distinct().ToList();

                var raw = JsonConvert.SerializeObject(list);
                PluginContext.Log.Info("Set offer list " + raw );
                PluginContext.Operations.AddOrUpdateCustomData(id, raw);
            }

            Task.Run(() =>
            {
                IOrder order;
                do
                {
                    // The sleep comes before the first check, so an offer stays listed for at
                    // least one minute.
                    Thread.Sleep(TimeSpan.FromMinutes(1));
                    order = PluginContext.Operations.TryGetOrderById(orderId);
                }
                while (order != null && order.Status != OrderStatus.Closed && order.Status != OrderStatus.Deleted); // ждем пока заказ не закроется

                // Reached also when the order can't be found.
                SyncStorage.RemoveOfferFromList(qr);
            });
        }

        public static void RemoveOfferFromList(string qr)
        {
            // With this setting off, offers are never taken off the list here.
            if (!Settings.Default.remove_offer_from_list_on_order_close)
                return;

            PluginContext.Log.Info("Remove offer " + qr);
            lock (offerListLock)
            {
                var list = GetOfferList();
                list.RemoveAll(a => a == qr);

                var raw = JsonConvert.SerializeObject(list);
                PluginContext.Log.Info("Set offer list " + raw);
                PluginContext.Operations.AddOrUpdateCustomData(id, raw);
            }
        }

        public static List<string> GetOfferList()
        {
            var raw = PluginContext.Operations.TryGetCustomData(id);
            PluginContext.Log.Info("GetOfferList " + id + "\r\n" + raw);

            if (string.IsNullOrWhiteSpace(raw))
            {
                return new List<string>();
            }

            // An empty value or a JSON null both give an empty list, so callers can Add without a
            // null check.
            return JsonConvert.DeserializeObject<List<string>>(raw) ?? new List<string>();
        }
    }

    /// <summary>
    /// Stored JSON shape of one transaction entry, whose created time decides which entries AddData
    /// removes first.
    /// </summary>
    public class TransactionListElement
    {
        public Guid orderId { get; set; }
        public DateTime created { get; set; }
        public TransactionRequest request { get; set; }
    }
}
