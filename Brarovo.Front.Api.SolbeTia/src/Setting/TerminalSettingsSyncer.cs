/*
 * Keeps chosen fields of the plugin's settings object in step across the terminals of a group. On
 * the main terminal, Init applies any given settings, pushes them to every non-main terminal
 * through the "SetSettings" external operation, and serves the listed settings as JSON through
 * "GetSettings". On other terminals, Init applies given settings locally, registers "SetSettings"
 * to accept pushes, and then pulls from its group's main terminal. Values are written by
 * reflection with type conversion and saved once per batch. Any setting whose name looks secret is
 * logged only as set or empty.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.Plugins.Common.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Brarovo.Front.Api.SolbeTia.Setting
{
    public abstract class TerminalSettingsSyncer : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(TerminalSettingsSyncer));

        /// <summary>
        /// ModuleId and ServiceName identify the external operations on every terminal, so all
        /// terminals must use the same values for calls to reach each other.
        /// </summary>
        protected readonly int ModuleId;
        protected readonly string ServiceName;
        protected readonly string OrganizationId;
        protected readonly string CrmId;
        protected readonly string TerminalId;
        protected readonly bool IsMainTerminal;
		
        private const string sendSettingsOperationName = "SetSettings";
        private const string getSettingsOperationName = "GetSettings";
        /// <summary>
        /// The names of all properties of the settings object, read once. Init checks requested
        /// names against this list.
        /// </summary>
        private readonly List<string> settingsPropertiesNames;
        private readonly Type settingsType = Properties.Settings.Default.GetType();
        /// <summary>
        /// Названия настроек, которые требуется синхронизировать между терминалами
        /// </summary>
        private readonly List<string> syncSettingsNames = new List<string>();
        /// <summary>
        /// Disposed in reverse order of registration when the syncer is disposed.
        /// </summary>
        protected readonly Stack<IDisposable> Subscriptions = new Stack<IDisposable>();
		
        public TerminalSettingsSyncer(int moduleId, string serviceName, params string[] syncSettingsNames)
        {
            ModuleId = moduleId;
            ServiceName = serviceName;
            this.syncSettingsNames = syncSettingsNames?.ToList() ?? new List<string>();
            settingsPropertiesNames = settingsType.GetProperties().Select(x => x.Name).ToList();
			
            var hostRestaurant = PluginContext.Operations.GetHostRestaurant();
            // Without a host restaurant, OrganizationId and CrmId stay null.
            if (hostRestaurant != null)
            {
                OrganizationId = hostRestaurant.DepartmentId.ToString();
                CrmId = hostRestaurant.CrmId.ToString();
            }
            TerminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            IsMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
        }
		
        /// <summary>
        /// Инициализация настроек плагина
        /// </summary>
        public virtual void Init(Dictionary<string, object> initSettings = null)
        {
            if (initSettings?.Count > 0)
            {
                _logger.Info($"Init with settings");
            }

            // An unknown name in either list stops Init before any operation is registered. For
            // example, listing "Foo" when no such property exists leaves this terminal neither
            // serving nor receiving settings.
            var invalidSyncSettings = CheckSettingsNames(syncSettingsNames);
            if (!string.IsNullOrEmpty(invalidSyncSettings))
            {
                _logger.Error("Invalid sync settings names: " + invalidSyncSettings);
                return;
            }

            var invalidInitSetting = CheckSettingsNames(initSettings?.Keys.ToList());
            if (!string.IsNullOrEmpty(invalidInitSetting))
            {
                _logger.Error("Invalid init settings names: " + invalidInitSetting);
                return;
            }

            if (IsMainTerminal)
            {
                // The main terminal pushes only the names in syncSettingsNames.
                if (initSettings != null && initSettings.Count() > 0)
                {
                    ApplySettings(initSettings);
                    SendSettingsToSecondaryTerminals(initSettings);
                }
                Subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(
                    ServiceName, getSettingsOperationName, ctx => GetSettings()));
            }
            else
            {
                if (initSettings?.Count > 0)
                {
                    ApplySettings(initSettings);
                }

                // The push handler is registered before the pull, so the main terminal can reach
                // this terminal even if the pull below fails.
                Subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, sendSettingsOperationName, ctx => ApplySettingsFromMainTerminal(ctx.Item1)));
				
                GetAndApplySettingsFromMainTerminal();
            }
        }
		
        public virtual void Dispose()
        {
            while (Subscriptions.Count > 0)
            {
                Subscriptions.Pop().Dispose();
            }
        }
		
        protected void SendSettingsToSecondaryTerminals(Dictionary<string, object> settings)
        {
            _logger.Info("Sync settings (host terminals group JSON): " + JsonConvert.SerializeObject(
                PluginContext.Operations.GetHostTerminalsGroup(), 
                new JsonSerializerSettings()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                }));

            // Ids of every group's main terminal. They are skipped below, so a push never goes to
            // any main terminal, including the host itself.
            var terminalsGroupsMainTerminals = PluginContext.Operations.GetTerminalsGroups().Select(g => g.MainTerminal?.Id).Where(g => g != null).ToList();

            int terminalsCount = 0;
            int errorsCount = 0;
            string lastErrorType = null;
            try
            {
                var settingsString = JsonConvert.SerializeObject(settings.Where(s => syncSettingsNames.Contains(s.Key)).ToDictionary(s => s.Key, s => s.Value));

                foreach (var terminal in PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup()))
                {
                    try
                    {
                        if (terminalsGroupsMainTerminals.Contains(terminal.Id))
                        {
                            continue;
                        }

                        // The count covers only the terminals actually called. For example, with 3
                        // secondary terminals of which 1 throws, the warning reads "1 of 3
                        // terminals".
                        terminalsCount++;
                        PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, ServiceName, sendSettingsOperationName, settingsString, terminal);
                    }
                    catch (Exception ex)
                    {
                        lastErrorType = ex.GetType().Name;
                        errorsCount++;
                    }
                }

                if (errorsCount > 0)
                {
                    _logger.Warn($"Settings sync errors: {errorsCount} of {terminalsCount} terminals. Last error: {lastErrorType}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on sync settings", ex);
            }
        }

        protected void ApplySettings(IReadOnlyDictionary<string, object> settings)
        {
            if (settings == null)
            {
                _logger.Error("Set settings failed. Settings are empty");
                throw new ArgumentNullException(nameof(settings));
            }

            bool settingsChanged = false;
            foreach (var setting in settings)
            {
                // The value is logged through the masking helper, so a secret-looking key shows
                // only "<set>" or "<empty>".
                _logger.Info($"Set setting {setting.Key}: {GetSettingValueForLog(setting.Key, setting.Value)}");
                var propInfo = settingsType.GetProperty(setting.Key);

                // Unknown keys are skipped with a warning, and the other settings in the batch
                // still apply.
                if (propInfo == null)
                {
                    _logger.Warn($"Set setting {setting.Key} failed. Property not found");
                    continue;
                }

                try
                {
                    var propertyType = propInfo.PropertyType;
                    var valueType = setting.Value?.GetType();
                    
                    if (setting.Value == null)
                    {
                        propInfo.SetValue(Properties.Settings.Default, null, null);
                        settingsChanged = true;
                    }
                    else
                    {
                        object convertedValue;
                        // Numbers parsed from JSON by Newtonsoft usually arrive as long or double,
                        // so they are converted to the property's exact numeric type. For example,
                        // 5L becomes an int property's 5, and 2.7 becomes 3 by rounding. A value
                        // out of range throws and lands in the warning below.
                        if (IsNumericType(valueType) && IsNumericType(propertyType))
                        {
                            convertedValue = ConvertNumericType(setting.Value, propertyType);
                        }
                        else
                        {
                            // Non-numeric values need a conversion that ChangeType supports, for
                            // example the string "true" to bool. Otherwise this setting is skipped
                            // with a warning.
                            convertedValue = Convert.ChangeType(setting.Value, propertyType);
                        }
                        
                        propInfo.SetValue(Properties.Settings.Default, convertedValue, null);
                        settingsChanged = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Set setting {setting.Key} failed. {ex.Message}");
                }
            }

            if (settingsChanged)
            {
                // Saving happens once, after the loop, and only if at least one property was
                // written.
                SettingsSaver.SafeSaveSettings();
            }
        }

        private bool IsNumericType(Type type)
        {
            return type == typeof(int) || type == typeof(long) || type == typeof(short) || 
                   type == typeof(byte) || type == typeof(uint) || type == typeof(ulong) || 
                   type == typeof(ushort) || type == typeof(sbyte) || type == typeof(decimal) || 
                   type == typeof(double) || type == typeof(float);
        }

        private object ConvertNumericType(object value, Type targetType)
        {
            if (targetType == typeof(int)) return Convert.ToInt32(value);
            if (targetType == typeof(long)) return Convert.ToInt64(value);
            if (targetType == typeof(short)) return Convert.ToInt16(value);
            if (targetType == typeof(byte)) return Convert.ToByte(value);
            if (targetType == typeof(uint)) return Convert.ToUInt32(value);
            if (targetType == typeof(ulong)) return Convert.ToUInt64(value);
            if (targetType == typeof(ushort)) return Convert.ToUInt16(value);
            if (targetType == typeof(sbyte)) return Convert.ToSByte(value);
            if (targetType == typeof(decimal)) return Convert.ToDecimal(value);
            if (targetType == typeof(double)) return Convert.ToDouble(value);
            if (targetType == typeof(float)) return Convert.ToSingle(value);
            
            return Convert.ChangeType(value, targetType);
        }
		
        private string GetSettings()
        {
            // Only listed names that exist as properties are included, so the reply is a JSON
            // object of those names and their current values.
            var dictionary = new Dictionary<string, object>();
            foreach (var settingName in syncSettingsNames)
            {
                var propInfo = settingsType.GetProperty(settingName);
                if (propInfo != null)
                {
                    dictionary[settingName] = propInfo.GetValue(Properties.Settings.Default, null);
                }
            }

            return JsonConvert.SerializeObject(dictionary);
        }

        private string ApplySettingsFromMainTerminal(string data)
        {
            // An empty payload is logged and ignored. The caller always gets an empty string back.
            if (string.IsNullOrEmpty(data))
            {
                _logger.Error("Settings from main terminal is empty");
                return "";
            }
            // Malformed JSON throws here, back to the caller of this method.
            var settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
            _logger.Info("Got settings from main terminal: " + JsonConvert.SerializeObject(MaskSettingsForLog(settings)));

            ApplySettings(settings);
            return "";
        }

        private static bool IsSecretSetting(string name)
        {
            // The match is a case-insensitive substring test, so names such as "ServerPassword",
            // "PinCode" or "UserLogin" are all treated as secret.
            return !string.IsNullOrEmpty(name)
                && (name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("pin", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static object GetSettingValueForLog(string name, object value)
        {
            if (!IsSecretSetting(name))
            {
                return value;
            }

            // A secret value is never returned. Only whether its text form is empty is shown.
            return string.IsNullOrEmpty(value?.ToString()) ? "<empty>" : "<set>";
        }

        private static Dictionary<string, object> MaskSettingsForLog(Dictionary<string, object> settings)
        {
            if (settings == null)
            {
                return null;
            }

            return settings.ToDictionary(x => x.Key, x => GetSettingValueForLog(x.Key, x.Value));
        }

        private static string MaskSettingsJsonForLog(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }

            var settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            return JsonConvert.SerializeObject(MaskSettingsForLog(settings));
        }

        private string CheckSettingsNames(List<string> syncSettingsNames)
        {
            // A null or empty list counts as valid. Otherwise the result is the names not found as
            // properties, joined by commas, which is empty when all exist. For example, ["Url",
            // "Foo"] gives "Foo" when only Url exists.
            if (syncSettingsNames == null || syncSettingsNames.Count == 0) return null;

            var difference = syncSettingsNames.Except(settingsPropertiesNames);
            return string.Join(", ", difference);
        }

        /// <summary>
        /// Получить настройки из main-терминала и применить к текущему терминалу
        /// </summary>
        public void GetAndApplySettingsFromMainTerminal()
        {
            _logger.InfoCallerOnly();
			
            var terminals = PluginContext.Operations.GetTerminalsGroups().Select(g => g.MainTerminal).Where(g => g != null).ToList();
            _logger.Info("Terminals: " + string.Join(";", terminals.ConvertAll(t => t.Name + t.Id.ToString())));
			
            // The pull goes to the main terminal of the host's own group. The other groups' main
            // terminals above are only logged.
            var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;
            _logger.Info($"Get settings from terminal: {mainTerminal?.Name}");
            try
            {
                // GetSettings takes no input, so null is sent. The reply is the JSON built by
                // GetSettings on the main terminal.
                var resultSettings = PluginContext.Operations.CallExternalOperation<string, string>(
                    ModuleId, ServiceName, getSettingsOperationName, null, mainTerminal);

                _logger.Info("GetSettingsResponse: " + MaskSettingsJsonForLog(resultSettings));
                ApplySettingsFromMainTerminal(resultSettings);
            }
            catch (Exception ex)
            {
                // Errors are only logged, so Init on a secondary terminal still completes when the
                // main terminal cannot be reached.
                _logger.Error("Error while getting settings from main terminal", ex);
            }
        }
    }
}
