/*
 * Keeps a static list of strings mirrored to a JSON file. FileDataContext checks whether any
 * stored string occurs in the settings text, and only then rewrites a video MIME type on load.
 * AddData and RemoveAllData persist at once, while Remove only changes memory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public class ResourceDataStorage
    {
        private static object lock_obj = new object();
        private static List<string> data { get; set; }

        public const string FileName = "ResourceData.json";
        static ResourceDataStorage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName);
            if (!File.Exists(path))
            {
                data = new List<string>();
                return;
            }

            data = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(path));
            if (data == null)
            {
                data = new List<string>();
            }
        }

        public static void AddData(string item)
        {
            data.Add(item);
            Save();
        }

        public static string GetData(string item)
        {
            // Returns an equal string when one is present and null otherwise, so it works as a
            // membership test.
            return data.LastOrDefault(x => x == item);
        }

        public static void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName),
                    JsonConvert.SerializeObject(data));
            }
        }

        public static void RemoveAllData()
        {
            data = new List<string>();
            Save();
        }

        public static void Remove(string Data)
        {
            data.Remove(Data);
        }

        internal static List<string> GetData()
        {
            // Returns the live list, so changes the caller makes alter the stored data.
            return data;
        }
    }
}
