using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Logger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.SolbeTia.Setting {
    /// <summary>
    /// Класс синхронизации настроек между терминалами организации
    /// </summary>
    /// <remarks>
    /// Для синхронизации необходимо передать названия синхронизируемых настроек в конструктор.
    /// Настройки, названия которых не переданы, синхронизироваться не будут
    /// </remarks>
    public abstract class TerminalSettingsSyncer : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger("TerminalSettingsSyncer");

        protected readonly int ModuleId;
        protected readonly string ServiceName;
        protected readonly string OrganizationId;
        protected readonly string CrmId;
        protected readonly string TerminalId;
        protected readonly bool IsMainTerminal;

        private const string sendSettingsOperationName = "SetSettings";
        private const string getSettingsOperationName = "GetSettings";

        private readonly Type settingsType = typeof(Brarovo.Front.Api.SolbeTia.Properties.Settings);
        private readonly List<string> settingsPropertiesNames;

        private readonly List<string> syncSettingsNames = new List<string>();

        protected readonly Stack<IDisposable> Subscriptions = new Stack<IDisposable>();

        /// <summary>
        /// Конструктор класса синхронизации
        /// </summary>
        /// <param name="moduleId">Id модуля плагина</param>
        /// <param name="serviceName">Название сервиса для регистрации</param>
        /// <param name="syncSettingsNames">Названия синхронизируемых настроек</param>
        public TerminalSettingsSyncer(int moduleId, string serviceName, params string[] syncSettingsNames)
        {
            ModuleId = moduleId;
            ServiceName = serviceName;
            this.syncSettingsNames = syncSettingsNames?.ToList() ?? new List<string>();

            settingsPropertiesNames = settingsType.GetProperties().Select(x => x.Name).ToList();

            OrganizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            CrmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            TerminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

            IsMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        /// <param name="initSettings">Инициализирующие настройки</param>
        public virtual void Init(Dictionary<string, object> initSettings = null)
        {
            if (initSettings?.Count > 0)
            {
                _logger.Info("Init with settings");
            }

            var invalidSyncSettings = CheckSettingsNames(syncSettingsNames);
            if (!string.IsNullOrEmpty(invalidSyncSettings))
            {
                _logger.Error($"Invalid sync settings names: {invalidSyncSettings}");
                return;
            }

            var invalidInitSettings = CheckSettingsNames(initSettings?.Keys.ToList());
            if (!string.IsNullOrEmpty(invalidInitSettings))
            {
                _logger.Error($"Invalid init settings names: {invalidInitSettings}");
                return;
            }

            if (IsMainTerminal)
            {
                if (initSettings != null && initSettings.Count() > 0)
                {
                    ApplySettings(initSettings);
                    SendSettingsToSecondaryTerminals(initSettings);
                }

                Subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, getSettingsOperationName, ctx => GetSettings()));
            }
            else
            {
                if (initSettings?.Count > 0)
                {
                    ApplySettings(initSettings);
                }

                Subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, sendSettingsOperationName, ctx => ApplySettingsFromMainTerminal(ctx.Item1)));

                GetAndApplySettingsFromMainTerminal();
            }
        }

        /// <summary>
        /// Отправить настройки на вторичные терминалы
        /// </summary>
        /// <param name="settings">Настройки</param>
        protected void SendSettingsToSecondaryTerminals(Dictionary<string, object> settings)
        {
            _logger.Info($"Sync settings (host terminals group JSON): {JsonConvert.SerializeObject(PluginContext.Operations.GetHostTerminalsGroup(), new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", nameof(SendSettingsToSecondaryTerminals));

            var mainTerminalsIds = PluginContext.Operations
                .GetTerminalsGroups()
                .Select(g => g.MainTerminal?.Id)
                .Where(g => g != null)
                .ToList();
            foreach (var terminal in PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup()))
            {
                try
                {
                    if (mainTerminalsIds.Contains(terminal.Id))
                    {
                        continue;
                    }

                    var settingsJson = JsonConvert.SerializeObject(settings.Where(s => syncSettingsNames.Contains(s.Key)).ToDictionary(s => s.Key, s => s.Value));
                    _logger.Info($"Sending settings (JSON) to {terminal.Name}: {settingsJson}");
                    PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, ServiceName, sendSettingsOperationName, settingsJson, terminal);
                }
                catch (Exception exc)
                {
                    _logger.Error("Error while sending settings to secondary terminal", exc);
                }
            }
        }

        /// <summary>
        /// Применить переданные настройки
        /// </summary>
        /// <param name="settings">Устанавливаемые настройки</param>
        protected void ApplySettings(IReadOnlyDictionary<string, object> settings)
        {
            if (settings == null)
            {
                _logger.Error("Set settings failed. Settings are empty");
                throw new ArgumentNullException(nameof(settings));
            }

            bool isChanged = false;
            foreach (var setting in settings)
            {
                _logger.Info($"Set setting {setting.Key}: {setting.Value}");
                var property = settingsType.GetProperty(setting.Key);
                if (property == null)
                {
                    _logger.Warn($"Set setting {setting.Key} failed. Property not found");
                    continue;
                }

                try
                {
                    var propertyType = property.PropertyType;
                    var sourceType = setting.Value?.GetType();

                    if (setting.Value == null)
                    {
                        property.SetValue(Brarovo.Front.Api.SolbeTia.Properties.Settings.Default, null);
                        isChanged = true;
                        continue;
                    }

                    object convertedValue;

                    // Специальная обработка для числовых типов
                    if (IsNumericType(sourceType) && IsNumericType(propertyType))
                    {
                        convertedValue = ConvertNumericType(setting.Value, propertyType);
                    }
                    else
                    {
                        convertedValue = Convert.ChangeType(setting.Value, propertyType);
                    }

                    property.SetValue(Brarovo.Front.Api.SolbeTia.Properties.Settings.Default, convertedValue);
                    isChanged = true;
                }
                catch (Exception exc)
                {
                    _logger.Warn($"Set setting {setting.Key} failed. {exc.Message}");
                }
            }

            if (isChanged)
            {
                Helpers.SettingsSaver.SafeSaveSettings();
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
            if (targetType == typeof(int))
                return Convert.ToInt32(value);
            if (targetType == typeof(long))
                return Convert.ToInt64(value);
            if (targetType == typeof(short))
                return Convert.ToInt16(value);
            if (targetType == typeof(byte))
                return Convert.ToByte(value);
            if (targetType == typeof(uint))
                return Convert.ToUInt32(value);
            if (targetType == typeof(ulong))
                return Convert.ToUInt64(value);
            if (targetType == typeof(ushort))
                return Convert.ToUInt16(value);
            if (targetType == typeof(sbyte))
                return Convert.ToSByte(value);
            if (targetType == typeof(decimal))
                return Convert.ToDecimal(value);
            if (targetType == typeof(double))
                return Convert.ToDouble(value);
            if (targetType == typeof(float))
                return Convert.ToSingle(value);

            return Convert.ChangeType(value, targetType);
        }

        private string GetSettings()
        {
            var synchronizableSettings = new Dictionary<string, object>();

            foreach (var name in syncSettingsNames)
            {
                var property = settingsType.GetProperty(name);
                if (property != null)
                {
                    synchronizableSettings[name] = property.GetValue(Brarovo.Front.Api.SolbeTia.Properties.Settings.Default);
                }
            }

            return JsonConvert.SerializeObject(synchronizableSettings);
        }

        private string ApplySettingsFromMainTerminal(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                _logger.Error("Settings from main terminal is empty");
                return "";
            }

            _logger.Info($"Got settings from main terminal: {data}");
            var settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);

            ApplySettings(settings);

            return "";
        }

        private string CheckSettingsNames(List<string> syncSettingsNames)
        {
            if (syncSettingsNames == null || syncSettingsNames.Count == 0)
            {
                return null;
            }

            var badNames = syncSettingsNames.Except(settingsPropertiesNames);

            return string.Join(", ", badNames);
        }

        /// <summary>
        /// Попытаться получить и применить настройки с хоста
        /// </summary>
        public void GetAndApplySettingsFromMainTerminal()
        {
            _logger.InfoCallerOnly();

            var mainTerminals = PluginContext.Operations.GetTerminalsGroups()
                .Select(g => g.MainTerminal)
                .Where(g => g != null)
                .ToList();
            _logger.Info("Terminals: " + string.Join(";", mainTerminals.ConvertAll(t => t.Name + t.Id)));

            var hostTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;

            _logger.Info($"Get settings from terminal: {hostTerminal?.Name}");
            try
            {
                var result = PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, ServiceName, getSettingsOperationName, null, hostTerminal);
                _logger.Info($"GetSettingsResponse: {result}");

                ApplySettingsFromMainTerminal(result);
            }
            catch (Exception exc)
            {
                _logger.Error("Error while getting settings from main terminal", exc);
            }
        }

        /// <summary>
        /// Очистка подписок
        /// </summary>
        public virtual void Dispose()
        {
            while (Subscriptions.Count > 0)
            {
                Subscriptions.Pop().Dispose();
            }
        }
    }
}
