/*
 * Holds discount results in a static in-memory list, loaded from a JSON file on first use of the
 * class, and writes the whole list back when Save is called. AddData and Remove change only
 * memory, while RemoveAllData empties the list and persists at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public static class DiscountStorage
    {
        private static object lock_obj = new object();
        private static List<DiscountData> data { get; set; }
        public const string FileName = "DiscountData.json";

        static DiscountStorage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName);
            if (!File.Exists(path))
            {
                data = new List<DiscountData>();
                return;
            }

            // A file containing only null yields null here, so the list falls back to empty.
            data = JsonConvert.DeserializeObject<List<DiscountData>>(File.ReadAllText(path));
            if (data == null)
            {
                data = new List<DiscountData>();
            }
        }

        public static void AddData(DiscountData item)
        {
            data.Add(item);
        }

        public static void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName),
                    JsonConvert.SerializeObject(data));
            }
        }

        public static DiscountData GetData(Guid orderId, Guid id)
        {
            // Matches the id against PaymentTypeId; when several entries match, the most recently
            // added wins, and null means no match.
            return data.LastOrDefault(a => a.OrderId == orderId && a.PaymentTypeId == id);
        }

        public static void RemoveAllData()
        {
            data = new List<DiscountData>();
            Save();
        }

        public static void Remove(DiscountData Data)
        {
            // Removal is by reference, because DiscountData does not override equality.
            data.Remove(Data);
        }
    }

    public class DiscountData
    {
        public Guid OrderId { get; set; }
        public Guid DiscountTypeId { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ResultSumAfterDiscount { get; set; }
        public Guid PaymentTypeId { get; set; }
        public bool Ignore { get; set; }
    }
}
