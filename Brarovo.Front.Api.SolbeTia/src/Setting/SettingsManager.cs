/*
 * Keeps the terminal's payment settings and websocket address and shares them between terminals
 * through the base syncer. On the main terminal, Init first refreshes the websocket address from
 * the cloud settings, then loads settings from the payment service and turns them into a key-value
 * map. Other terminals start with only connect_to_socket set to false. The manager passes itself
 * to its settings client as the address provider, and Server is derived from WebSocketServer,
 * which Init updates before requesting settings.
 */
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.PrechequeQR.Enums;
using Brarovo.Front.Api.SolbeTia.Properties;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;

namespace Brarovo.Front.Api.SolbeTia.Setting
{
    public class SettingsManager : TerminalSettingsSyncer, IPaymentServiceAddressProvider
    {
        private static readonly PluginLogger _logger = new PluginLogger("SettingsManager");

        private readonly SettingsClient settingsClient;
        private readonly CloudSettingsClient cloudSettingsClient;
        public string Server => WebSocketServer.StartsWith("wss")
            ? "https" + WebSocketServer.Substring(3)
            : WebSocketServer.StartsWith("ws")
                ? "http" + WebSocketServer.Substring(2)
                : WebSocketServer;
        /// <summary>
        /// Starts from the saved address when it is non-blank, otherwise from the default one in
        /// the settings.
        /// </summary>
        public string WebSocketServer { get; private set; } = string.IsNullOrWhiteSpace(Settings.Default.saved_websocket_server)
                    ? Settings.Default.websocket_server
                    : Settings.Default.saved_websocket_server;

        public SettingsManager(int moduleId, string serviceName, params string[] syncSettingsNames) : base(moduleId, serviceName, syncSettingsNames)
        {
            settingsClient = new SettingsClient(this);
            cloudSettingsClient = new CloudSettingsClient();
        }

        public static void CheckSettingsFile()
        {
            try
            {
                _logger.Info("Checking if SETTINGS IS CORRECT");
                // Reading a setting throws when the stored config can't be read. In that case
                // every file in the plugin's configs directory is deleted, not only the settings
                // file.
                _ = Settings.Default.websocket_server;
                _logger.Info("Settings is correct");
            }
            catch (Exception exc)
            {
                _logger.Error("Settings file is invalid. Create new", exc);
                var paths = Directory.GetFiles(PluginContext.Integration.GetConfigsDirectoryPath());
                foreach (var path in paths)
                {
                    File.Delete(path);
                }
            }
        }

        public void Init()
        {
            var settings = new Dictionary<string, object>();
            if (IsMainTerminal)
            {
                GetAndUpdateWebSocketServerAddress();
                var prefsResponse = GetSettingsFromServer();
                if (prefsResponse?.data != null)
                {
                    _logger.Info("We got settings");
                    if (prefsResponse?.data?.settings != null)
                    {
                        settings = ConvertLorbebexSettingsToDictionary(prefsResponse);
                    }
                    // The conversion below never adds connect_to_socket, so this Add can't hit a
                    // duplicate key. The socket is enabled whenever data came back, even if it
                    // held no settings.
                    settings.Add("connect_to_socket", true);
                }
                else if (prefsResponse?.errorCode == "ERR_NOT_FOUND")
                {
                    // A not-found reply turns printing and the socket off; any other failure,
                    // including a null response, leaves the map empty.
                    settings.Add("print_precheque", false);
                    settings.Add("connect_to_socket", false);
                }
            }
            else
            {
                settings.Add("connect_to_socket", false);
            }

            base.Init(settings);
        }

        public override void Dispose()
        {
            base.Dispose();
            settingsClient?.Dispose();
            cloudSettingsClient?.Dispose();
        }

        public LorbebexSettingsResponse GetSettingsFromServer()
        {
            return settingsClient.GetSettings();
        }

        public string GetAndUpdateWebSocketServerAddress()
        {
            // Fallback order is the cloud value, then the saved address, then the default. If the
            // cloud call throws, the address stays the saved or default one chosen here.
            string wsAddress = string.IsNullOrWhiteSpace(Settings.Default.saved_websocket_server)
                ? Settings.Default.websocket_server
                : Settings.Default.saved_websocket_server;
            try
            {
                var ws = cloudSettingsClient.GetCloudSettings()?.websocket_server;
                wsAddress = string.IsNullOrWhiteSpace(ws) ? wsAddress : ws;
                // Only a new non-empty address is written back, so repeated calls that return the
                // same address don't save again.
                if (!string.IsNullOrEmpty(wsAddress) && wsAddress != Settings.Default.saved_websocket_server)
                {
                    Settings.Default.saved_websocket_server = wsAddress;
                    _logger.Info($"Saving new websocket server address: {wsAddress}");
                    SettingsSaver.SafeSaveSettings();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while getting and updating websocket server address", e);
            }
            // Set even after a failure, so WebSocketServer and Server always reflect the address
            // just chosen.
            WebSocketServer = wsAddress;
            return WebSocketServer;
        }

        public LorbebexSettingsResponse Connect(string code, out string error)
        {
            return settingsClient.ConnectAndGetSettings(code, out error);
        }

        public void ApplyAndSyncMainTerminalSettings(LorbebexSettingsResponse settings, IViewManager vm)
        {
            var poolSettings = ConvertLorbebexSettingsToDictionary(settings);
            // Settings are applied locally first, then the popup is shown, and only after that are
            // they copied to the secondary terminals.
            ApplySettings(poolSettings); // применяем для основного терминала
            vm.ShowOkPopup("Lorbebex настройка", $"Настройки успешно получены\r\n\r\n");
            vm.ChangeProgressBarMessage("Синхронизируем настройки с остальными терминалами");
            SendSettingsToSecondaryTerminals(poolSettings);
        }

        private const string DEFAULT_PRECHEQUE_URL = "https://payments.example/qr/lifestyle";

        public Dictionary<string, object> ConvertLorbebexSettingsToDictionary(LorbebexSettingsResponse response)
        {
            var settings = new Dictionary<string, object>();
            // With no settings object, an empty map is returned rather than null.
            if (response?.data?.settings == null)
            {
                return settings;
            }

            // The URL and print flag are set whenever settings exist. The other keys appear only
            // for non-blank text or positive numbers, so a timeout of 0 leaves
            // fastcheque_payment_wait_timeout absent rather than stored as 0.
            settings["precheque_url"] = DEFAULT_PRECHEQUE_URL;
            settings["print_precheque"] = response.data.settings.precheck_qr_enabled;

            if (!string.IsNullOrWhiteSpace(response.data.settings.precheck_qr_type))
            {
                settings["precheque_qr_type"] = PrechequeQrTypesExtensions.Normalize(response.data.settings.precheck_qr_type);
            }

            if (!string.IsNullOrWhiteSpace(response.data.settings.precheck_qr_before_text))
            {
                settings["precheque_qr_before_text"] = response.data.settings.precheck_qr_before_text;
            }

            if (!string.IsNullOrWhiteSpace(response.data.settings.precheck_qr_after_text))
            {
                settings["precheque_qr_after_text"] = response.data.settings.precheck_qr_after_text;
            }

            if (response.data.settings.fastcheck_payment_wait_timeout > 0)
            {
                settings["fastcheque_payment_wait_timeout"] = response.data.settings.fastcheck_payment_wait_timeout;
            }

            if (response.data.settings.fastcheck_payment_cancel_delay > 0)
            {
                settings["fastcheque_payment_cancel_delay"] = response.data.settings.fastcheck_payment_cancel_delay;
            }

            return settings;
        }
    }
}
