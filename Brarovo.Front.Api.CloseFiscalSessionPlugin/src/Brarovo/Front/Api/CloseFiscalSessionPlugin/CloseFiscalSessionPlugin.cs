/*
 * Front plugin that, on construction, checks it is enabled, adds open, close and order-counter
 * reset buttons to the plugins menu and open and close buttons to the Windows service menu,
 * exposes the stored last state as an external operation, and in the background sends a handshake
 * to the cloud once the connection is up. The open and close buttons ask for a user and PIN and
 * pass a Request to CloudService. The public OpenSession and CloseSession instead drive the first
 * point of sale's cash register with the configured PIN. Each button and the cloud context are
 * kept in subscriptions, which Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.CloudApi.Client;
using Newtonsoft.Json;
using Brarovo.Front.Api.CloseFiscalSessionPlugin.Properties;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using System.Threading.Tasks;


namespace Brarovo.Front.Api.CloseFiscalSessionPlugin
{
    [PluginLicenseModuleId(21070118)] //ACFSP
    public class CloseFiscalSessionPlugin : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Releases every handle gathered in subscriptions. If the constructor stopped early, the
        /// list holds only what was added before that point.
        /// </summary>
        public void Dispose()
        {
            foreach (var s in subscriptions)
            {
                s.Dispose();
            }
        }

        /// <summary>
        /// Filled only by the constructor. It holds the menu buttons and the cloud context so they
        /// can be undone together.
        /// </summary>
        public List<IDisposable> subscriptions = new List<IDisposable>();

        /// <summary>
        /// Used only by the background handshake task.
        /// </summary>
        private readonly CloudApiClient cloudClient = new CloudApiClient();

        public CloseFiscalSessionPlugin()
        {
            try
            {
                // Returning here, before any registration, leaves subscriptions empty.
                if(!Settings.Default.is_enabled)
                {
                    PluginContext.Shutdown("Плагин не настроен для запуска");
                    return;
                }


                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                    "OpenSession",
                    ((ctx) => OpenSessionButtonClick(ctx))));
                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                    "ResetOrderCounter",
                    ((ctx) => ResetOrderCounter(ctx))));
                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                    "CloseSession",
                    ((ctx) => CloseSessionButtonClick(ctx))));
                
                // The Windows service menu supplies only a view manager. The handlers get a tuple
                // whose receipt printer is null, so they must not use it.
                subscriptions.Add(PluginContext.Operations.AddButtonToWindowsServiceMenu(
                    "OpenSession",
                    ((ctx) => OpenSessionButtonClick((ctx, null)))));
                subscriptions.Add(PluginContext.Operations.AddButtonToWindowsServiceMenu(
                    "CloseSession",
                    ((ctx) => CloseSessionButtonClick((ctx, null)))));


                // This check comes after the buttons are added. On shutdown here, those buttons
                // stay in subscriptions for Dispose.
                var pos = PluginContext.Operations.GetHostTerminalPointsOfSale();
                if (pos.Count == 0)
                {
                    PluginContext.Shutdown("Нет точки продаж");
                    return;
                }

                PluginContext.Operations.RegisterExternalOperation<String, String>(
                    "Brarovo.Front.Api.CloseFiscalSessionPlugin",
                    "GetFiscalState",
                    callback);

                var cloudContext = new CloudContext();
                cloudContext.Register(null);

                // Kept with the buttons so Dispose releases the cloud context too.
                subscriptions.Add(cloudContext);

                // Runs on a worker thread so the constructor does not block in WaitOne. Reading
                // Connected is also the first use of CloudApiConnectionStatus, which starts its
                // notification subscription.
                Task.Run(() =>
                {
                    {
                        CloudApiConnectionStatus.Connected.WaitOne();
                        try
                        {
                            // Sends the kiosk flag and the first point of sale's name and id. The
                            // list is non-empty because of the earlier check. A failure is only
                            // logged, with no retry.
                            cloudClient.CallWeb<object>("/api/internal/business-day/front-terminal/handshake", new
                            {

                                kiosk = Settings.Default.kiosk,
                                terminalName = pos.FirstOrDefault()?.Name,
                                terminalId = pos?.FirstOrDefault()?.Id
                            });
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error(ex.ToString());
                        }
                    }
                });  


            }
            catch (Exception ex)
            {
                // Any setup error is logged, then the plugin shuts itself down with the exception
                // message.
                PluginContext.Log.Error(ex.ToString());
                PluginContext.Shutdown(ex.Message);
            }
        }

        private void ResetOrderCounter((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) obj)
        {
            try
            {
                PluginContext.Log.Info("ResetOrderCounter - button");
                PluginContext.Operations.ResetOrderCounter();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Unlike the session buttons, a failure here is reported to the operator as a
                // popup.
                obj.ViewManager.ShowErrorPopup(ex.Message);
            }
        }

        /// <summary>
        /// Ignores every field of the request tuple and returns the user-scoped last_state setting
        /// as stored.
        /// </summary>
        private String callback((string data, string publisherPluginId, int millisecondsTimeout, Guid terminal) ctx)
        {
            return Settings.Default.last_state;
        }

        /// <summary>
        /// The operator picks a user from all users and types a PIN. A "close" Request with that
        /// user's Id is then sent. There is no try/catch, so errors reach the caller.
        /// </summary>
        private void CloseSessionButtonClick((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) ctx)
        {
            var user = ctx.ViewManager.ShowChooserPopup(
                $"Choose user",
                PluginContext.Operations.GetUsers().ToList(),
                a => a.Name);

            var pin = ctx.ViewManager.ShowKeyboard(
                "ENTER PIN",
                "");

            var onlineClient = new CloudService();

            onlineClient.FiscalOperation(new
                                    Request()
                                    {
                                        type = "close",
                                        user = user.Id,
                                        pin = pin
                                    });


        }
        /// <summary>
        /// Same flow as CloseSessionButtonClick, but sends an "open" Request.
        /// </summary>
        private void OpenSessionButtonClick((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) ctx)
        {
            var user = ctx.ViewManager.ShowChooserPopup(
                $"Choose user",
                PluginContext.Operations.GetUsers().ToList(),
                a => a.Name);

            var pin = ctx.ViewManager.ShowKeyboard(
                "ENTER PIN",
                "");
            var onlineClient = new CloudService();
            onlineClient.FiscalOperation(new
                                    Request()
                                    {
                                        type = "open",
                                        user = user.Id,
                                        pin = pin
                                    });


        }



        /// <summary>
        /// Uses the configured PIN, not an operator prompt. It authenticates separately for each
        /// call.
        /// </summary>
        public void OpenSession(IViewManager vm)
        {
            try
            {
                var poses = PluginContext.Operations.GetHostTerminalPointsOfSale();

                // With no point of sale, cashRegister is null. Reading Name then throws, and the
                // catch below only logs it.
                var cashRegister = poses.FirstOrDefault()?.CashRegister;
                PluginContext.Log.Info("Open session " + cashRegister.Name);
                var result = PluginContext.Operations.OpenCashRegisterSession(
                    cashRegister,
                    PluginContext.Operations.AuthenticateByPin(Settings.Default.pin));
                PluginContext.Log.Info("Result is " + JsonConvert.SerializeObject(result));
                // In kiosk mode the cafe session is opened after the cash register session.
                if (Settings.Default.kiosk)
                {
                    PluginContext.Operations.OpenCafeSession(
                        PluginContext.Operations.AuthenticateByPin(Settings.Default.pin));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        


        public void CloseSession(IViewManager vm)
        {
            try
            {
                var poses = PluginContext.Operations.GetHostTerminalPointsOfSale();

                var cashRegister = poses.FirstOrDefault()?.CashRegister;
                PluginContext.Log.Info("Close session " + cashRegister.Name);

                // Runs the Z report on the first point of sale's cash register.
                var result = PluginContext.Operations.DoZReport(cashRegister, true,
                    PluginContext.Operations.AuthenticateByPin(Settings.Default.pin));

                PluginContext.Log.Info("Result is " + JsonConvert.SerializeObject(result));

                // If the Z report throws, execution jumps to the catch and the cafe session stays
                // open.
                if (Settings.Default.kiosk)
                {
                    PluginContext.Operations.CloseCafeSession(
                        PluginContext.Operations.AuthenticateByPin(Settings.Default.pin));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
