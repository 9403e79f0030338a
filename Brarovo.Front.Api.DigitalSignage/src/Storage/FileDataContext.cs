using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    /// <summary>
    /// Класс для работы с файлом, используемым в качестве хранилища настроек.
    /// </summary>
    public class FileDataContext : IDataContext, IDisposable
    {
        private readonly string dataFilePath;
        private readonly ReaderWriterLockSlim fileLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Инициализирует новый экземпляр класса FileDataContext указанием расположения файла.
        /// </summary>
        /// <param name="dataFilePath">
        /// Расположение файла данных.
        /// </param>
        public FileDataContext(string dataFilePath)
        {
            this.dataFilePath = dataFilePath;
        }

        /// <summary>
        /// Метод производит инициализацию нового экземпляра хранилища.
        /// </summary>
        public void Initialize()
        {
            // The write lock guards the existence check and creation together, so two callers in
            // one context cannot both create the file.
            try
            {
                PluginContext.Log.Info("FileDataContext.Initialize()");
                fileLock.EnterWriteLock();
                if (File.Exists(dataFilePath))
                {
                    PluginContext.Log.Info("File " + dataFilePath + " already exists.");
                    return;
                }

                PluginContext.Log.Info("Try to create data file by specified file name: " + dataFilePath);
                using (FileStream fs = File.Create(dataFilePath))
                {
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error during FileDataContext.Initialize(): " + ex.Message + ".", ex);
                throw;
            }
            finally
            {
                // Runs also on the early return for an existing file, releasing the lock taken
                // above.
                fileLock.ExitWriteLock();
                PluginContext.Log.Info("FileDataContext.Initialize() complete.");
            }
        }

        /// <summary>
        /// Метод сохраняет настройки в локальном хранилище.
        /// </summary>
        /// <param name="settings">
        /// Данные для сохранения.
        /// </param>
        public void SaveSettings(Contracts.Entities.TerminalSetting settings)
        {
            // Write errors are logged and rethrown, so callers learn that settings were not
            // saved.
            try
            {
                fileLock.EnterWriteLock();
                File.WriteAllText(dataFilePath, JsonConvert.SerializeObject(settings));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error during FileDataContext.SaveSettings(): " + ex.Message + ".", ex);
                throw;
            }
            finally
            {
                fileLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Метод возврщает настройки сохраненные в локальном хранилище.
        /// </summary>
        /// <returns>
        /// Настройки загруженные из локального хранилища.
        /// </returns>
        public Contracts.Entities.TerminalSetting GetSettings()
        {
            try
            {
                fileLock.EnterReadLock();
                string text = File.ReadAllText(dataFilePath);
                // The media type is rewritten only when the settings text contains one of the
                // stored resource names.
                if (Storage.ResourceDataStorage.GetData().Any(x => text.Contains(x)))
                {
                    text = text.Replace("video/quicktime", "video/mp4");
                }

                return JsonConvert.DeserializeObject<Contracts.Entities.TerminalSetting>(text);
            }
            catch (Exception ex)
            {
                // A missing or unreadable file yields null, so callers must handle absent
                // settings.
                PluginContext.Log.Error("Error during FileDataContext.GetSettings(): " + ex.Message + ".", ex);
                return null;
            }
            finally
            {
                fileLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Освобождение управляемых и неуправляемых ресурсов
        /// </summary>
        public void Dispose()
        {
            fileLock.Dispose();
        }
    }
}
