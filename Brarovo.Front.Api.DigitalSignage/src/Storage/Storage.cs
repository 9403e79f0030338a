/*
 * Holds one object of type T, persisted as JSON under a caller-given file name in the plugin data
 * storage directory. The constructor loads the file, or creates a new T when the file is missing
 * or holds null. It then always saves, so the file exists afterwards in the current serialized
 * form.
 */
using System.IO;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public class Storage<T>
        where T : class, new()
    {
        private readonly string filename;
        private readonly object lock_obj = new object();
        private T data;

        public Storage(string filename)
        {
            this.filename = filename;

            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (!File.Exists(path))
            {
                data = new T();
            }
            else
            {
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                if (data == null)
                {
                    data = new T();
                }
            }

            Save();
        }

        public void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename),
                    JsonConvert.SerializeObject(data));
            }
        }

        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        public T GetData()
        {
            return data;
        }

        public void SetData(T newData)
        {
            // Replaces the object in memory only; Save must be called to persist it.
            data = newData;
        }
    }
}
