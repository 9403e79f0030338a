/*
 * Adds one entry to the terminal's plugins menu. When staff press it, it shows a chooser built on
 * the spot from the license and from whether the customer-screen process is running. The chosen
 * index is mapped back to an action through the same list. The handler then fetches settings or
 * images, rotates the screen, or starts, restarts or closes the screen process. InitButtons must
 * be called for the handler to be reachable, and every click re-checks the process and license
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Properties;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class ButtonService
    {
        private enum PluginMenuAction
        {
            GetSettings,

            GetImages,

            Rotate90Degrees,

            Restart,

            Close,

            Start
        }

        private CustomerScreenLauncher _launcher;
        private Settings.AppSettings _appSettings;
        private SettingsService _settingsService;
        private NotifiersService _notifiersService;

        public ButtonService(CustomerScreenLauncher launcher, Settings.AppSettings appSettings, SettingsService settingsService, NotifiersService notifiersService)
        {
            this._launcher = launcher;
            this._appSettings = appSettings;
            this._settingsService = settingsService;
            this._notifiersService = notifiersService;
        }

        public void InitButtons()
        {
            PluginContext.Operations.AddButtonToPluginsMenu(
               LocalizedStrings.PluginMenuCustomerScreen, action);
        }

        /// <summary>
        /// Everything runs inside one try block, so any failure, including one from the launcher or
        /// the settings service, is logged and swallowed instead of reaching the terminal.
        /// </summary>
        private void action((Brarovo.Front.Api.UI.IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            try
            {
                PluginContext.Log.Info("Button clicked");

                // Counts as running when at least one process has the launcher's process name.
                var isRunning = System.Diagnostics.Process.GetProcessesByName(_launcher.ProcessName) != null && System.Diagnostics.Process.GetProcessesByName(_launcher.ProcessName).Length > 0;

                PluginContext.Log.Info(String.Format("Process is running: {0}",isRunning));

                // The order of insertion is the order shown: settings first, images only with a
                // Pro license, then rotation, then either Restart and Close or Start. Each label
                // is paired with its action so the returned index can be resolved.
                var buttons = new List<Tuple<string, PluginMenuAction>>()
                {
                    Tuple.Create(LocalizedStrings.ActionGetSettings, PluginMenuAction.GetSettings)
                };

                if (_settingsService.HasProLicense)
                    buttons.Add(Tuple.Create(LocalizedStrings.ActionGetImages, PluginMenuAction.GetImages));

                buttons.Add(Tuple.Create(LocalizedStrings.ActionRotate90Degrees, PluginMenuAction.Rotate90Degrees));

                if (isRunning)
                {
                    buttons.Add(Tuple.Create(LocalizedStrings.ActionRestart, PluginMenuAction.Restart));
                    buttons.Add(Tuple.Create(LocalizedStrings.ActionClose, PluginMenuAction.Close));
                } else
                {
                    buttons.Add(Tuple.Create(LocalizedStrings.ActionStart, PluginMenuAction.Start));
                }

                var i = tuple.viewManager.ShowChooserPopup(
                    LocalizedStrings.PluginMenuCustomerScreen, buttons.Select(o => o.Item1).ToList());

                PluginContext.Log.Info(String.Format("Button result: {0}", i));

                // An index outside the list, such as a negative one, ends the handler without any
                // action.
                if (i < 0 || i >= buttons.Count) return;

                var key = buttons[i].Item2;

                switch (key)
                {
                    // Each update result becomes a message. RevisionMinusOne, Error and
                    // NotInitialized show errors, Ok shows a notification, and Skipped and Busy
                    // show warnings. Any other result shows nothing.
                    case PluginMenuAction.GetSettings:
                        var updateStatus = _settingsService.UpdateSettingsByRequest(false);

                        if (updateStatus == SettingsService.SettingsUpdateResult.RevisionMinusOne)
                        {
                            PluginContext.Operations.AddErrorMessage(LocalizedStrings.ErrorSettingsUnavailable, LocalizedStrings.PluginDisplayName);
                        }
                        else if (updateStatus == SettingsService.SettingsUpdateResult.Error || updateStatus == SettingsService.SettingsUpdateResult.NotInitialized)
                        {
                            PluginContext.Operations.AddErrorMessage(LocalizedStrings.ErrorSettingsFailed, LocalizedStrings.PluginDisplayName);
                        }
                        else if (updateStatus == SettingsService.SettingsUpdateResult.Applied)
                        {
                            PluginContext.Operations.AddNotificationMessage(LocalizedStrings.NotificationSettingsSuccess, LocalizedStrings.PluginDisplayName);
                        }
                        else if (updateStatus == SettingsService.SettingsUpdateResult.Skipped)
                        {
                            PluginContext.Operations.AddWarningMessage(LocalizedStrings.WarningSettingsActual, LocalizedStrings.PluginDisplayName);
                        }
                        else if (updateStatus == SettingsService.SettingsUpdateResult.Busy)
                        {
                            PluginContext.Operations.AddWarningMessage(LocalizedStrings.WarningUpdateBusy, LocalizedStrings.PluginDisplayName);
                        }

                        break;
                    case PluginMenuAction.GetImages:
                        _settingsService.UpdateImages();
                        break;
                    case PluginMenuAction.Rotate90Degrees:
                        // Rotation cycles through 0 to 3: from 3 the increment gives 4, which is
                        // reset to 0. The new value is saved to the settings file, and then the
                        // customer screen order is updated with the force flag set.
                        _appSettings.ScreenRotation++;
                        if (_appSettings.ScreenRotation > 3)
                            _appSettings.ScreenRotation = 0;
                        Settings.AppSettingsProvider.SaveAppSettings(_appSettings);
                        _notifiersService.UpdateCustomerScreenOrder("Force by button", true);
                        break;
                    // Restart and Start take the same path. The wildcard host in ServiceAddress is
                    // swapped for localhost so the launcher gets a concrete address; with the
                    // defaults, that is localhost on port 9150.
                    case PluginMenuAction.Restart:
                    case PluginMenuAction.Start:
                        var adress = _appSettings.ServiceAddress.Replace("*", "localhost");
                        _launcher.Launch(adress, _appSettings);
                        break;
                    case PluginMenuAction.Close:
                        _launcher.KillAllCustomerScreenProcess();
                        break;
                }

                PluginContext.Log.Info("Button finally");
            } catch (Exception exc)
            {
                PluginContext.Log.Error(String.Format("Button error: {0}", exc));
            }
        }
    }
}
