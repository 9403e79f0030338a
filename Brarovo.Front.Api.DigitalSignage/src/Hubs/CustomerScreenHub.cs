/*
 * SignalR hub through which a customer-screen client pulls its state. Subscribe asks
 * SettingsService to reload settings, then sends the caller the terminal settings followed by the
 * screen state. ForceUpdate marks the screen object for a forced refresh and sends it again. Both
 * methods reply only to the calling connection, and connection events are only logged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Services;

namespace Brarovo.Front.Api.DigitalSignage.Hubs
{
    public class CustomerScreenHub : Hub<ICustomerScreenHubClient>
    {
        private const bool DebugRequestScreenshotOnSubscribe = false;
        /// <summary>
        /// The hub keeps no state of its own; every reply sends these injected objects.
        /// </summary>
        private readonly CustomerScreen customerScreen;
        private readonly TerminalSettings terminalSettings;
        private readonly SettingsService settingsService;

        public CustomerScreenHub(CustomerScreen customerScreen, TerminalSettings terminalSettings, SettingsService settingsService)
        {
            this.customerScreen = customerScreen ?? throw new ArgumentNullException(nameof(customerScreen));
            this.terminalSettings = terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
            this.settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        /// <summary>
        /// Этот метод будет вызван клиентом при запросе актуального состояния
        /// </summary>
        /// <returns></returns>
        public async Task Subscribe()
        {
            // Settings are reloaded before anything is sent, and settings go out before the screen
            // state, so the caller already has current settings when the screen data arrives.
            PluginContext.Log.Info("Subscribe called");

            // Подгрузить актуальные настройки перед отправкой клиенту.
            settingsService.ReloadSettingsForSubscribe();

            // Отправляем актуальные настройки терминала
            await this.Clients.Caller.TerminalSettingsUpdated(terminalSettings);

            // Отправляем актуальное состояние экрана
            await this.Clients.Caller.CustomerScreenUpdated(customerScreen);
        }

        /// <summary>
        /// Принудительное обновление состояния экрана клиента
        /// </summary>
        /// <returns></returns>
        public async Task ForceUpdate()
        {
            PluginContext.Log.Info("ForceUpdate called");

            // The flag is set on the injected screen object and is not cleared anywhere in this
            // hub, so it stays set on that object for any later send.
            this.customerScreen.ForceUpdate = true;

            await this.Clients.Caller.CustomerScreenUpdated(customerScreen);
        }

        public override async Task OnConnectedAsync()
        {
            // Only logs; a new connection gets no state from this hub until the client calls
            // Subscribe.
            PluginContext.Log.Info("OnConnectedAsync called");
        }

        public override async Task OnDisconnectedAsync(Exception ex)
        {
            // SignalR passes a null exception for a normal disconnect, so in that case nothing
            // follows "Exception:" in the log text.
            PluginContext.Log.Info($"OnDisconnectedAsync called. Exception: {ex}");
        }
    }
}
