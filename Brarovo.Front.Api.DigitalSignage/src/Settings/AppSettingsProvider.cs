/*
 * Makes sure appsettings.json exists and parses, and writes settings back to it. CreateIfNotExists
 * works on a directory given by the caller. It writes a default file when the file is missing or
 * cannot be read. SaveAppSettings writes to the configs directory the integration reports. Both
 * produce the same top-level shape: an object with a single AppSettings property.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.DigitalSignage.Settings
{
    /// <summary>
    /// Класс для доступа к настройкам Application
    /// </summary>
    public class AppSettingsProvider
    {
        private const string AppSettingsFileName = "appsettings.json";

        private readonly AppSettings appSettings;

        public AppSettingsProvider(AppSettings appSettings)
        {
            this.appSettings = appSettings ?? throw new ArgumentNullException(nameof (appSettings));
        }

        /// <summary>
        /// The check only proves the text deserializes into AppSettingsRoot. Unknown or missing
        /// properties pass, but empty text or a bare null yields null and is treated as broken. Any
        /// failure overwrites the file with defaults and discards its previous content. If even
        /// that write fails, the exception is rethrown to the caller.
        /// </summary>
        public static void CreateIfNotExists(string appSettingsDirectory)
        {
            if (appSettingsDirectory == null)
            {
                throw new ArgumentNullException(nameof(appSettingsDirectory));
            }

            string appSettingsPath = Path.Combine(appSettingsDirectory, AppSettingsFileName);

            PluginContext.Log.Info($"Checking appSettings config, path: {appSettingsPath}...");

            if (!File.Exists(appSettingsPath))
            {
                PluginContext.Log.Info($"File {appSettingsPath} does not exist. Create it...");
                CreateSettingsFile(appSettingsPath);
                PluginContext.Log.Info($"File {appSettingsPath} created.");
            }
            else
            {
                PluginContext.Log.Info($"File {appSettingsPath} exists. Checking it for consistency...");

                try
                {
                    var appSettingsContent = File.ReadAllText(appSettingsPath);

                    var appSettingsRoot = JsonConvert.DeserializeObject<AppSettingsRoot>(appSettingsContent);

                    if (appSettingsRoot == null)
                    {
                        throw new Exception($"File {appSettingsPath} is empty.");
                    }

                    PluginContext.Log.Info($"File {appSettingsPath} is consistent.");
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Error($"There were error during {appSettingsPath} check: {exception.Message}", exception);
                    PluginContext.Log.Info($"File {appSettingsPath} is inconsistent. Trying to recreate it...");

                    try
                    {
                        CreateSettingsFile(appSettingsPath);
                        PluginContext.Log.Info($"File {appSettingsPath} recreated.");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"Unable to recreate settings file {appSettingsPath}. Plugin will be closed. Reason: {ex.Message}", ex);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Serializes a new AppSettings, so the file holds the constructor defaults in indented
        /// JSON.
        /// </summary>
        private static void CreateSettingsFile(string appSettingsPath)
        {
            var appSettingsRoot = new AppSettingsRoot
            {
                AppSettings = new AppSettings()
            };

            File.WriteAllText(appSettingsPath, JsonConvert.SerializeObject(appSettingsRoot, Formatting.Indented));
        }

        /// <summary>
        /// The anonymous object uses the same property name as AppSettingsRoot, so the file keeps
        /// the shape CreateIfNotExists reads. The whole file is rewritten, and JsonIgnore
        /// properties are left out.
        /// </summary>
        public static void SaveAppSettings(Settings.AppSettings settings)
        {
            var appSettingsPath = Path.Combine(
                PluginContext.Integration.GetConfigsDirectoryPath(), AppSettingsFileName);

            PluginContext.Log.Info($"Saving appSettings config, path: {appSettingsPath}...");

            var root = new { AppSettings = settings };

            File.WriteAllText(appSettingsPath, JsonConvert.SerializeObject(root, Formatting.Indented));

            PluginContext.Log.Info($"Saving appSettings config, path: {appSettingsPath}... done");
        }
    }
}
