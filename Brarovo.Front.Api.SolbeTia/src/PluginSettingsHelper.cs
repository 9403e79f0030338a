/*
 * Keeps a chosen set of properties of the plugin's Settings object in step across the terminals of
 * a group, reading and writing them by property name through reflection. StartSyncSettings picks
 * the terminal's role once. On the main terminal, each save pushes the listed values as a JSON
 * dictionary to the other terminals through an external operation, and a second operation answers
 * pull requests. On other terminals, an operation accepts pushed values, and values are pulled
 * from the main terminal at start-up and from a menu button. CheckSettingsFile is a separate
 * recovery step for a settings file that cannot be read.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using Brarovo.Front.Api;
using System.Net.Http;
using Newtonsoft.Json;
using static Brarovo.Front.Api.SolbeTia.PluginSettingsHelper;
using static Brarovo.Front.Api.SolbeTia.Properties.Settings;
using Brarovo.Front.Api.Data.Print;
using System;
using System.IO;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.SolbeTia.Properties;
using Brarovo.Front.Api.UI;


namespace Brarovo.Front.Api.SolbeTia
{
    public static class PluginSettingsHelper
    {
        /// <summary>
        /// These names must match on both sides: the main terminal calls sendSettingsOperationName
        /// on the others, and they call getSettingsOperationName on it.
        /// </summary>
        private static string serviceName = "Brarovo.Front.Api.SolbeTia";
        private static string sendSettingsOperationName = "SetSettings";
        private static string getSettingsOperationName = "GetSettings";

        /// <summary>
        /// Проверка файла настроек. После обновления файл может быть удален необходима очистка каталога    
        /// </summary>
		public static void CheckSettingsFile()
        {
            try
            {
                // Reading the first property forces the settings to load, and any exception here
                // is taken as a damaged file.
                Default.GetType().GetProperties().FirstOrDefault().GetValue(Default);
            }
            catch (Exception)
            {
                PluginContext.Log.Error("Файл настроек испорчен, пересоздаем");
                var folder = PluginContext.Integration.GetConfigsDirectoryPath();
                // Each config file is renamed to name.bac after any older backup of that name is
                // deleted, because File.Move throws when the target exists; this leaves the folder
                // without the damaged file.
                foreach (var file in Directory.GetFiles(folder))
                {
                    File.Delete(file + ".bac");
                    File.Move(file, file + ".bac");
                }

            }
        }

        public static void StartSyncSettings(params string[] fields)
        {
            // Intersect drops duplicates, so a list that repeats a name or names a property
            // Settings lacks fails the count check; for example {"A","A"} gives 1 against 2.
            if (Default.GetType().GetProperties().Select(x => x.Name)
                    .Intersect(fields).Count() != fields.Count())
            {
                PluginContext.Log.Error("Невозможно начать синхронизацию настроек, неверно указаны названия полей");
                return;
            }
            
            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal) // on main terminal
            {
                // Every save on the main terminal pushes the current values, so a change made
                // there reaches the other terminals without any request from them.
                Default.SettingsSaving += (o, e) => {
                    SyncSettings(fields);
                };

                PluginContext.Operations.RegisterExternalOperation<string, string>(serviceName, getSettingsOperationName, ((string Message, string ClientId, int ClientPort, Guid ClientKey) ctx) => JsonConvert.SerializeObject(GetSettings(fields)), null, null);
            }
            else
            {
                PluginContext.Operations.RegisterExternalOperation<string, string>(serviceName, sendSettingsOperationName, ((string Message, string ClientId, int ClientPort, Guid ClientKey) ctx) =>
                {

                    var received = JsonConvert.DeserializeObject<Dictionary<string, object>>(ctx.Message);
                    // Keys not listed in fields are dropped before anything is applied.
                    SetSettings(received.Where(kv => fields.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));
                    Default.Save();

                    return "";
                }, null, null);

                // The pull runs once at start-up and again each time the menu button is pressed.
                GetSettingsFromMainTerminal();

                PluginContext.Operations.AddButtonToPluginsMenu("Получить настройки из ГК", x => GetSettingsFromMainTerminal());
            }
        }

        private static void SetSettings(Dictionary<string, object> settings)
        {
            foreach (var key in settings.Keys)
            {
                // A key without a matching property makes GetProperty return null, so the call
                // throws and the remaining keys are not applied.
                Default.GetType().GetProperty(key).SetValue(Default, settings[key]);
            }

            Default.Save();
        }

        private static void GetSettingsFromMainTerminal()
        {
            PluginContext.Log.Info("GetSettingsFromMainTerminal");

            // This list of every group's main terminal is only logged; the request goes to the
            // host group's main terminal.
            var terminals = PluginContext.Operations.GetTerminalsGroups().Select(g => g.MainTerminal).Where(g => g != null)
                .ToList();
            PluginContext.Log.Info(string.Join(";", terminals.ConvertAll(t => t.Name + t.Id.ToString())) ?? "");
            var MainHostTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;

            PluginContext.Log.Info("Sending to terminal " + MainHostTerminal?.Name);

            try
            {

                // The reply comes back as a string; any failure in the call, parsing or applying
                // is caught below and logged by message only.
                var task = PluginContext.Operations.CallExternalOperation<string, string>(21098318, serviceName, getSettingsOperationName, null,
                    MainHostTerminal);

                var settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(task);
                PluginContext.Log.Info(task ?? "");
                SetSettings(settings);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
            }
        }

        private static Dictionary<string, object> GetSettings(string[] fields)
        {
            Dictionary<string, object> settings = new Dictionary<string, object>();
            foreach (var field in fields)
            {
                // The current in-memory value is read, which is what the main terminal sends both
                // on save and on request.
                settings[field] = Default.GetType().GetProperty(field).GetValue(Default);
            }

            return settings;
        }

        private static void SyncSettings(params string[] fields)
        {

            PluginContext.Log.Info("Sync Settings: " + JsonConvert.SerializeObject(PluginContext.Operations.GetHostTerminalsGroup(),
                new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

            // Holds the IDs of every group's main terminal, so the loop below skips main
            // terminals, including this one, when sending.
            var MainTerminals = PluginContext.Operations.GetTerminalsGroups().Select(g => g.MainTerminal?.Id)
                .Where(g => g != null)
                .ToList();

            foreach (var terminal in PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup()))
            {
                try
                {
                    if (MainTerminals.Contains(terminal.Id))
                    {
                        continue;
                    }
                    PluginContext.Log.Info("Sending settings to " + terminal.Name);


                    // The payload is rebuilt from the current values for each terminal.
                    var task = JsonConvert.SerializeObject(GetSettings(fields));
                    PluginContext.Operations.CallExternalOperation<string, string>(21098318, serviceName, sendSettingsOperationName,
                        task, terminal);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.Message);
                }
            }
        }
    }
}
