/*
 * Keeps, per order id, a list of applied recommendation records in memory and mirrors the whole
 * map to one JSON file in the plugin data storage directory. The constructor loads the file once.
 * AddOrUpdate and Clear change only memory, so nothing reaches disk until Save is called. GetData
 * returns a new, re-sorted list, and AddOrUpdate stores a new one, so callers never hold the list
 * object kept in the map. FileLock serializes list copying, replacement, clearing and file writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.DigitalSignage.Models.Recommendation;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public class ActiveRecommendationStorage
    {
        /// <summary>
        /// Maps an order id to its records; AddOrUpdate replaces an entry wholesale rather than
        /// editing it in place.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, List<AppliedRecommendationRecord>> Data;
        private const string FileName = "recommendation-storage.json";
        private readonly object FileLock = new object();

        public ActiveRecommendationStorage()
        {
            try
            {
                var filePath = GetFilePath();
                if (!File.Exists(filePath))
                {
                    Data = new ConcurrentDictionary<Guid, List<AppliedRecommendationRecord>>();
                }
                else
                {
                    var fileSourceData = File.ReadAllText(filePath);
                    // A file holding the JSON literal null deserializes to null, which is replaced
                    // here by an empty map.
                    var deserializedData = JsonConvert.DeserializeObject<Dictionary<Guid, List<AppliedRecommendationRecord>>>(fileSourceData)
                                           ?? new Dictionary<Guid, List<AppliedRecommendationRecord>>();
                    Data = new ConcurrentDictionary<Guid, List<AppliedRecommendationRecord>>(deserializedData);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("[ActiveRecommendationStorage] Failed to load storage: " + ex.Message);
                Data = new ConcurrentDictionary<Guid, List<AppliedRecommendationRecord>>();
                // Data must be assigned before Save, which reads it; the call attempts to
                // overwrite the unreadable file with an empty map.
                Save();
            }
        }

        internal List<AppliedRecommendationRecord> GetData(Guid orderId)
        {
            if (!Data.TryGetValue(orderId, out var data))
            {
                return new List<AppliedRecommendationRecord>();
            }

            lock (FileLock)
            {
                // The sort is ascending on a bool, so records not shown on the customer screen
                // come first, including those with no ActiveRecommendation; ties are then ordered
                // by RecommendationId.
                return new List<AppliedRecommendationRecord>(
                    data
                        .OrderBy(x => x.ActiveRecommendation?.ShowOnCustomerScreen == true)
                        .ThenBy(x => x.RecommendationId));
            }
        }

        public void AddOrUpdate(Guid orderId, List<AppliedRecommendationRecord> records)
        {
            if (records == null)
            {
                throw new ArgumentNullException(nameof(records));
            }

            var copy = new List<AppliedRecommendationRecord>(
                records
                    .OrderBy(x => x.ActiveRecommendation?.ShowOnCustomerScreen == true)
                    .ThenBy(x => x.RecommendationId));

            lock (FileLock)
            {
                // The same copy is stored whether the key is new or existing, so any earlier list
                // for the order is discarded.
                Data.AddOrUpdate(orderId, copy, (_, __) => copy);
            }
        }

        public void Save()
        {
            try
            {
                lock (FileLock)
                {
                    var copy = Data.ToDictionary(kvp => kvp.Key,
                        kvp => new List<AppliedRecommendationRecord>(kvp.Value));
                    var fileData = JsonConvert.SerializeObject(copy);
                    File.WriteAllText(GetFilePath(), fileData);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("[ActiveRecommendationStorage] Failed to save storage: " + ex.Message);
            }
        }

        internal void Clear()
        {
            lock (FileLock)
            {
                Data.Clear();
            }
        }

        private string GetFilePath()
        {
            return Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName);
        }
    }
}
