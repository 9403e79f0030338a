/*
 * Manages plugin settings for a terminal and keeps the websocket server address current. On Init,
 * the main terminal refreshes the address from cloud settings, fetches settings through
 * SettingsClient and turns them into a key/value dictionary. Other terminals get only
 * connect_to_socket set to false. Either dictionary then goes to the base syncer. The manager
 * passes itself to SettingsClient as the address provider, and Server derives an http(s) address
 * from the websocket one. ApplyAndSyncMainTerminalSettings applies a connect result locally and
 * then pushes the same dictionary to the secondary terminals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Properties;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.SolbeTia.Setting
{
    public class SettingsManager : TerminalSettingsSyncer, IPaymentServiceAddressProvider
    {
        private readonly SettingsClient settingsClient;
        private readonly CloudSettingsClient cloudSettingsClient;

        public string Server => WebSocketServer.StartsWith("wss")
            ? "https" + WebSocketServer.Substring(3)
            : WebSocketServer.StartsWith("ws")
                ? "http" + WebSocketServer.Substring(2)
                : WebSocketServer;

        /// <summary>
        /// Starts from the saved address when it is not blank, else from the default;
        /// GetAndUpdateWebSocketServerAddress replaces it later.
        /// </summary>
        public string WebSocketServer { get; private set; } = string.IsNullOrWhiteSpace(Brarovo.Front.Api.SolbeTia.Properties.Settings.Default.saved_websocket_server) ?
            Brarovo.Front.Api.SolbeTia.Properties.Settings.Default.websocket_server :
            Brarovo.Front.Api.SolbeTia.Properties.Settings.Default.saved_websocket_server;

        private static readonly PluginLogger _logger = new PluginLogger(nameof(SettingsManager));

        public SettingsManager(int moduleId, string serviceName, params string[] syncSettingsNames) : base(moduleId,
            serviceName, syncSettingsNames)
        {
            // WebSocketServer already holds its initial value here, because property initializers
            // run before any constructor code.
            settingsClient = new SettingsClient(this);
            cloudSettingsClient = new CloudSettingsClient();
        }

        public static void CheckSettingsFile()
        {
            try
            {
                _logger.Info("Checking if SETTINGS IS CORRECT", nameof(CheckSettingsFile));
                // Reading a setting loads the settings file, so this read serves as the check; the
                // value itself is not used.
                var wsServer = Brarovo.Front.Api.SolbeTia.Properties.Settings.Default.websocket_server;
                _logger.Info("Settings is correct", nameof(CheckSettingsFile));
            }
            catch (Exception e)
            {
                _logger.Error("Settings file is invalid. Create new", e, nameof(CheckSettingsFile));
                // A failed read deletes every file at the top level of the configs directory;
                // subdirectories are left as they are.
                foreach (var config in Directory.GetFiles(PluginContext.Integration.GetConfigsDirectoryPath()))
                {
                    File.Delete(config);
                }
            }
        }

        public void Init()
        {
            var dict = new Dictionary<string, object>();
            if (IsMainTerminal)//терминал-администратор
            {
                // Runs before the settings request so that WebSocketServer, and the Server address
                // derived from it, already hold the cloud value.
                GetAndUpdateWebSocketServerAddress();

                var settings = GetSettingsFromServer();
                if (settings?.data != null)
                {
                    _logger.Info("We got settings", nameof(Init));

                    if (settings?.data?.settings != null)
                    {
                        // The conversion adds only precheque_url and print_precheque, so the Add
                        // of connect_to_socket below cannot hit a duplicate key.
                        dict = ConvertLorbebexSettingsToDictionary(settings);
                    }

                    dict.Add(nameof(Setting_ed.connect_to_socket).ToLower(), true);
                }
                else
                {
                    // ERR_NOT_FOUND turns precheque printing and the socket off. Any other
                    // failure, including a null response, leaves the dictionary empty.
                    if (settings?.errorCode == "ERR_NOT_FOUND")
                    {
                        dict.Add(nameof(Setting_ed.print_precheque).ToLower(),
                            false);
                        dict.Add(nameof(Setting_ed.connect_to_socket).ToLower(), false);
                    }
                }
            }
            else//терминал-клиент
            {
                dict.Add(nameof(Setting_ed.connect_to_socket).ToLower(), false);
            }

            base.Init(dict);
        }


        public override void Dispose()
        {
            base.Dispose();
            settingsClient?.Dispose();
            cloudSettingsClient?.Dispose();
        }

        /// <summary>
        /// Получить настройки с сервера
        /// </summary>
        public LorbebexSettingsResponse GetSettingsFromServer()
        {
            return settingsClient.GetSettings();
        }

        /// <summary>
        /// Получить и обновить текущий адрес websocket сервера в памяти и в файле настроек
        /// </summary>
        public string GetAndUpdateWebSocketServerAddress()
        {
            // Fallback order: a non-blank cloud value, then the saved address, then the default.
            string websocket_server = string.IsNullOrWhiteSpace(Brarovo.Front.Api.SolbeTia.Properties.Settings.Default.saved_websocket_server) ?
                      Brarovo.Front.Api.SolbeTia.Properties.Settings.Default.websocket_server :
                      Brarovo.Front.Api.SolbeTia.Properties.Settings.Default.saved_websocket_server;
            try
            {
                var cloudSettings = cloudSettingsClient.GetCloudSettings();

                websocket_server = string.IsNullOrWhiteSpace(cloudSettings?.websocket_server) ?
                                      websocket_server :
                                      cloudSettings.websocket_server;

                if (!string.IsNullOrEmpty(websocket_server) &&
                    websocket_server != Brarovo.Front.Api.SolbeTia.Properties.Settings.Default
                        .saved_websocket_server)
                {
                    Brarovo.Front.Api.SolbeTia.Properties.Settings.Default.saved_websocket_server =
                        websocket_server;

                    _logger.Info($"Saving new websocket server address: {websocket_server}",
                        nameof(GetAndUpdateWebSocketServerAddress));

                    SettingsSaver.SafeSaveSettings();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while getting and updating websocket server address", e,
                    nameof(GetAndUpdateWebSocketServerAddress));
            }

            // Even when the cloud request throws, the saved or default fallback is still assigned.
            WebSocketServer = websocket_server;
            return WebSocketServer;
        }

        /// <summary>
        /// Запрос на подключение главного терминала-администратора с указанным кодом
        /// </summary>
        public LorbebexSettingsResponse Connect(string code, out string error)
        {
            return settingsClient.ConnectAndGetSettings(code, out error);
        }

        /// <summary>
        /// Синхронизация и применение настроек для главного терминала
        /// </summary>
        public void ApplyAndSyncMainTerminalSettings(LorbebexSettingsResponse settings, IViewManager vm)
        {
            var dict = ConvertLorbebexSettingsToDictionary(settings);
            // Settings are applied locally before the user is told and before they are sent to the
            // secondary terminals.
            ApplySettings(dict);
            vm.ShowOkPopup("Lorbebex настройка",
                $"Настройки успешно получены\r\n\r\n", null);
            vm.ChangeProgressBarMessage("Синхронизируем настройки с остальными терминалами");
            SendSettingsToSecondaryTerminals(dict);
        }

        public Dictionary<string, object> ConvertLorbebexSettingsToDictionary(LorbebexSettingsResponse response)
        {
            var result = new Dictionary<string, object>();
            // Missing data or settings yields an empty dictionary instead of null, so Init can
            // still Add to it.
            if (response?.data?.settings == null)
            {
                return result;
            }
            // The precheque URL is a fixed value and is not taken from the response;
            // print_precheque mirrors precheck_qr_enabled.
            result["precheque_url"] = "https://homebank.kz/payments/halykqr/lifestyle";
            result[nameof(Setting_ed.print_precheque).ToLower()] = response.data.settings.precheck_qr_enabled;
            return result;
        }
    }
}
