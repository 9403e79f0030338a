/*
 * Persists plugin data in two ways: as JSON files in the plugin's data storage directory, and as
 * external data attached to orders. Storage<T> loads or creates one object per file, and
 * ListStorage<T> keeps a list of order-keyed items on top of it, rewriting the whole file after
 * each add or remove. The static Storage class reads and writes a SelnoviaData record on an order
 * under a fixed key, clearing each offer's PromotionXmlBase64 first. It also splits long
 * transaction JSON into numbered chunks under a second key. Order writes retry on
 * EntityModifiedException and EntityAlreadyInUseException with short sleeps, while the static
 * methods log and swallow every other exception.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    /// <summary>
    /// Holds one object of type T backed by a JSON file. After construction the in-memory object is
    /// what counts, and nothing reloads it from disk.
    /// </summary>
    public class Storage<T> where T : class, new()
    {
        private string filename;
        private T data;
        /// <summary>
        /// Serializes the file writes in Save; GetData and RemoveAllData do not take this lock.
        /// </summary>
        private object lock_obj = new object();

        public Storage(string filename)
        {
            this.filename = filename;
            
            // The file name is resolved against the plugin data directory here and again on every
            // Save.
            var filepath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);

            if (!File.Exists(filepath))
            {
                data = new T();
            }
            else
            {
                // A file holding JSON null makes DeserializeObject return null, which is replaced
                // by a fresh T below. Malformed JSON throws out of the constructor.
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(filepath));
                if (data == null)
                {
                    data = new T();
                }
            }

            // Saving right after loading creates the file on first use and rewrites an existing
            // file in the current serializer output.
            Save();
        }

        public void Save()
        {
            lock (lock_obj)
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), JsonConvert.SerializeObject(data));
        }

        public void RemoveAllData()
        {
            // Replaces the object rather than clearing it, so references obtained earlier from
            // GetData keep their old contents and are no longer saved.
            data = new T();

            Save();
        }

        /// <summary>
        /// Returns the live object, not a copy; changes made through it reach the file only on the
        /// next Save.
        /// </summary>
        public T GetData()
        {
            return data;
        }
    }

    public class ListStorage<T> where T : IStorageItem
    {
        Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        public void AddData(T item)
        {
            // Duplicates are allowed: a second item with the same orderId is appended alongside
            // the first.
            storage.GetData().Add(item);

            storage.Save();
        }

        public void RemoveData(Guid OrderId)
        {
            // Removes every entry with that orderId, not just the last. An unknown id leaves the
            // list unchanged but still rewrites the file.
            storage.GetData().RemoveAll(a => a.orderId == OrderId);

            storage.Save();
        }

        internal T GetData(Guid OrderId)
        {
            // Because AddData appends, LastOrDefault picks the newest item for an order: after
            // adding A and then B for the same id, B is returned. With no match it returns
            // default(T).
            return storage.GetData().LastOrDefault(a => a.orderId == OrderId);
        }

        /// <summary>
        /// Exposes the live list; callers that change it must call Save to persist the change.
        /// </summary>
        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        internal void Save()
        {
            storage.Save();
        }

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }
    public class Storage
    {
        public Storage()
        {
        }

        public static SelnoviaData GetData(Guid orderId)
        {
            string data = null;
            try
            {
                // This key is the same one AddData writes below, so this reads back what AddData
                // stored; a missing entry yields null.
                data = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId), "Brarovo.Front.Api.SelnoviaPlugin.SelnoviaData") ;
                if (data == null) return null;

                PluginContext.Log.Info("Getdata for order " + orderId + ":\r\n" + data);

                var res = JsonConvert.DeserializeObject<SelnoviaData>(data);

                // The id comes from the argument rather than from the stored JSON, so the result
                // always refers to the order it was read from.
                res.orderId = orderId;
                return res;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Any failure, such as malformed JSON, is logged and reported as null, the same as
                // having no data.
                return null;
            }
        }

        internal static void AddData(SelnoviaData data, IOperationService operations = null, int tries = 30)
        {
            try
            {
                if (data == null)
                    return;

                // Clears PromotionXmlBase64 on the caller's own objects, so both the stored JSON
                // and the caller's copy lose it.
                if (data?.data != null)
                {
                    foreach (var a in data.data)
                    {
                        if (a?.offer != null)
                        {
                            a.offer.PromotionXmlBase64 = null;
                        }
                    }
                }

                // NullValueHandling.Ignore drops null properties, including the PromotionXmlBase64
                // values just cleared.
                var dataStr = JsonConvert.SerializeObject(data, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                PluginContext.Log.Info("Setdata for order " + data.orderId + ":\r\n" + dataStr);


                PluginContext.Log.Info("Operations is: " + (operations == null ? "null" : "not null"));
                if (operations == null)
                    operations = PluginContext.Operations;

                // The order is looked up through PluginContext.Operations even when another
                // operations instance was passed, while the write itself goes through the passed
                // instance with its own PIN authentication.
                operations.AddOrderExternalData("Brarovo.Front.Api.SelnoviaPlugin.SelnoviaData", new ExternalDataItem(dataStr, true), PluginContext.Operations.GetOrderById(data.orderId), operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                PluginContext.Log.Info("Data is set");
            }
            catch (EntityModifiedException ex)
            {
                PluginContext.Log.Info("OrderModified: " + ex.Message);

                // Each retry recurses with one fewer try, so the default of 30 allows up to 31
                // attempts and about 9 s of sleeping on the calling thread. Once tries reaches 0,
                // the failure ends with only the Info line above.
                if (tries > 0)
                {
                    Thread.Sleep(300);
                    PluginContext.Log.Info("Retry");
                    AddData(data, operations, tries - 1);
                }
            }
            catch (EntityAlreadyInUseException ex)
            {
                PluginContext.Log.Info("EntityAlreadyInUseException: " + ex.Message);
                // A shorter 100 ms pause. The tries counter is shared with the branch above, so a
                // mix of both exceptions still stops after the same total.
                if (tries > 0)
                {
                    Thread.Sleep(100);
                    PluginContext.Log.Info("Retry");
                    AddData(data, operations, tries - 1);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Writes inside an existing edit session instead of a separate authenticated call. There
        /// is no null check on data, so null ends in the general catch and is only logged. Only the
        /// transaction chunks get retries; the SelnoviaData write itself does not.
        /// </summary>
        internal static void AddData(SelnoviaData data, IEditSession editSession, TransactionRequest transaction)
        {
            try
            {
                if (data.data != null)
                foreach (var a in data.data)
                {
                    if (a.offer != null)
                    {
                        a.offer.PromotionXmlBase64 = null;
                    }
                }

                var dataStr = JsonConvert.SerializeObject(data, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                PluginContext.Log.Info("Setdata (editSession) for order " + data.orderId + ":\r\n" + dataStr);

                // Serialized with default settings, so null properties of the transaction are
                // kept, unlike in the SelnoviaData text.
                var transactionStr = JsonConvert.SerializeObject(transaction);

                // The transaction chunks are added to the session before the SelnoviaData entry.
                AddMopTransactionData(data, editSession, transactionStr);

                editSession.AddOrderExternalData("Brarovo.Front.Api.SelnoviaPlugin.SelnoviaData", new ExternalDataItem(dataStr, true), PluginContext.Operations.GetOrderById(data.orderId));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        // нужно, т.к. плагин V_42 не позволяет записать более 32000 - разбиваем по 31999 символов
        static string AddMopTransactionData(SelnoviaData data, IEditSession editSession, string transaction_str, int tries = 30)
        {
            try
            {
                var tmp = transaction_str;
                int i = 0;
                do
                {
                    // Each chunk holds at most 31999 characters. A 70000-character string is
                    // written as 31999, 31999 and 6002 characters under MOPTransactionData,
                    // MOPTransactionData1 and MOPTransactionData2. A null input throws here and is
                    // caught as a general exception.
                    var l = Math.Min(tmp.Length, 31999);

                    var a = tmp.Substring(0, l);
                    // Setting tmp to null once the rest fits ends the loop. An empty input still
                    // writes one empty chunk under the base key, because 0 equals its length.
                    tmp = l == tmp.Length ? null : tmp.Substring(l);

                    editSession.AddOrderExternalData($"Brarovo.Front.Api.MOPTransactionData" + (i == 0 ? "" : i.ToString()),
                        new ExternalDataItem(a, true),
                        PluginContext.Operations.GetOrderById(data.orderId));

                    i++;
                }
                while (!string.IsNullOrEmpty(tmp));
            }
            catch (EntityModifiedException ex)
            {
                PluginContext.Log.Info("OrderModified: " + ex.Message);

                if (tries > 0)
                {
                    Thread.Sleep(300);
                    PluginContext.Log.Info("Retry");
                    // A retry starts again from the first chunk, so chunks already written are
                    // added again under the same keys.
                    AddMopTransactionData(data, editSession, transaction_str, tries - 1);
                }
            }
            catch (EntityAlreadyInUseException ex)
            {
                PluginContext.Log.Info("EntityAlreadyInUseException: " + ex.Message);
                if (tries > 0)
                {
                    Thread.Sleep(100);
                    PluginContext.Log.Info("Retry");
                    AddMopTransactionData(data, editSession, transaction_str, tries - 1);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }

            // Returns the input unchanged whether or not the writes succeeded, so the return value
            // tells nothing about success.
            return transaction_str;
        }

        /// <summary>
        /// Uses the same chunking as the IEditSession overload, but each chunk is its own operation
        /// authenticated by PIN, and retries re-enter this overload.
        /// </summary>
        public static string AddMopTransactionData(SelnoviaData data, IOperationService editSession, string transaction_str, int tries = 30)
        {
            try
            {
                var tmp = transaction_str;
                int i = 0;
                do
                {
                    var l = Math.Min(tmp.Length, 31999);

                    var a = tmp.Substring(0, l);
                    tmp = l == tmp.Length ? null : tmp.Substring(l);

                    editSession.AddOrderExternalData($"Brarovo.Front.Api.MOPTransactionData" + (i == 0 ? "" : i.ToString()),
                        new ExternalDataItem(a, true),
                        PluginContext.Operations.GetOrderById(data.orderId),
                        PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));

                    // Logs the whole transaction string once per chunk, not the chunk just
                    // written.
                    PluginContext.Log.Info("Saved MopTransactionData: \r\n" + transaction_str);

                    i++;
                }
                while (!string.IsNullOrEmpty(tmp));
            }
            catch (EntityModifiedException ex)
            {
                PluginContext.Log.Info("OrderModified: " + ex.Message);

                if (tries > 0)
                {
                    Thread.Sleep(300);
                    PluginContext.Log.Info("Retry");
                    AddMopTransactionData(data, editSession, transaction_str, tries - 1);
                }
            }
            catch (EntityAlreadyInUseException ex)
            {
                PluginContext.Log.Info("EntityAlreadyInUseException: " + ex.Message);
                if (tries > 0)
                {
                    Thread.Sleep(100);
                    PluginContext.Log.Info("Retry");
                    AddMopTransactionData(data, editSession, transaction_str, tries - 1);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }

            return transaction_str;
        }
    }
}
