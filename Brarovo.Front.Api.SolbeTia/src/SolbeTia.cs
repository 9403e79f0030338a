/*
 * Plugin entry point that, on construction, makes sure a WPF dispatcher exists, builds the
 * settings, orders, cheque, trouble, ping, command and payment-registration services, and
 * registers two non-fiscal payment systems with the host. Behaviour then splits by terminal role.
 * The main terminal owns the websocket, a menu item for entering a settings code, a reconnect
 * timer and the session report. Other terminals get a menu item that pulls settings from the main
 * terminal, plus a "SetSocketState" external operation through which the main terminal pushes the
 * connection flag. Every terminal exposes "Pay", "GetCurrentOrder" and "BeginPayment", which read
 * the static CurrentScreen and the static OrderPayInfo. Everything created is pushed onto one
 * stack that Dispose unwinds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Reactive;
using System.Reflection;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.SolbeTia.Cheque;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.PaymentRegister;
using Brarovo.Front.Api.SolbeTia.PaymentRegister.Options;
using Brarovo.Front.Api.SolbeTia.Ping;
using Brarovo.Front.Api.SolbeTia.PrechequeQR;
using Brarovo.Front.Api.SolbeTia.RemoteCommands;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.SolbeTia.SessionReport;
using Brarovo.Front.Api.SolbeTia.Troubles;
using Brarovo.Front.Api.SolbeTia.Troubles.Enums;
using Brarovo.Front.Api.SolbeTia.WebSocket;
using Brarovo.Front.Api.Plugins.Common.Extensions;
using Brarovo.Front.Api.Plugins.Common.Json;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.SolbeTia
{
    /// <summary>
    /// Attaches MODULE_ID to the plugin class; the same id is passed to SettingsManager and used as
    /// the target module in CallExternalOperation.
    /// </summary>
    [PluginLicenseModuleId(SolbeTia.MODULE_ID)]
    public class SolbeTia : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// A stack, so Dispose releases in reverse order of creation: for example,
        /// discountRegisterProcessor, pushed last in InitServices, goes before settingsManager,
        /// pushed first.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        internal const string PLUGIN_NAME = "LorbebexPayment";
        public const int MODULE_ID = 21098318;
        // The cloud configurator's configurations of the two payment types, activated until the types exist
        // (the product's own ids are not in the repo: these are the ones the stand-ins know).
        public static readonly Guid PAYMENT_CONFIGURATION_ID = new Guid("0e4d1c2a-0000-4000-8000-0000000001a1");
        public static readonly Guid DISCOUNT_CONFIGURATION_ID = new Guid("0e4d1c2a-0000-4000-8000-0000000001a2");
        /// <summary>
        /// FileVersion is filled in by the constructor. ServiceName is the service under which
        /// every external operation here is registered and called. SocketState is static and
        /// shared: the main terminal's timer sets it from the socket, and the other terminals get
        /// it through SetSocketState.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(SolbeTia));
        public static string FileVersion = string.Empty;
        public static string ServiceName = "Brarovo.Front.Api.SolbeTia";
        public static bool SocketState = false;

        private readonly Websocket socket;

        private OrdersManager ordersManager;
        private SettingsManager settingsManager;

        private BillChequePrinter billChequePrinter;

        private SessionReportManager sessionReportManager;

        private TroubleManager troubleManager;

        private PingManager pingManager;

        private RemoteCommandManager remoteCommandManager;

        private PaymentRegisterProcessor paymentRegisterProcessor;

        private PaymentRegisterProcessor discountRegisterProcessor;

        private CommandHandlerFactory commandHandlerFactory;

        private OrdersSessionsManager ordersSessionsManager;

        /// <summary>
        /// True only when InitializeUiDispatcher created the Application itself;
        /// ShutdownUiDispatcher checks it so an Application that already existed is never shut down
        /// here.
        /// </summary>
        private static bool ownsUiDispatcher;

        /// <summary>
        /// Reuses an existing Application when there is one. Otherwise it starts a WPF Application
        /// on its own thread and blocks until that Application's Startup event fires, so
        /// Application.Current is set before the constructor goes on.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }

            // The event is disposed only after WaitOne returns, and WaitOne returns only once
            // Startup has called Set, so Set never runs on a disposed event.
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the dispatcher running when windows close; only
                    // ShutdownUiDispatcher ends it.
                    var app = new Application {ShutdownMode = ShutdownMode.OnExplicitShutdown};
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        // The handler removes itself, so it runs once.
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                // WPF needs an STA thread; the apartment must be set before Start.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                uiThreadStartedSignal.WaitOne();
                ownsUiDispatcher = true;
            }
        }

        private static void ShutdownUiDispatcher()
        {
            if (!ownsUiDispatcher || Application.Current == null)
                return;
            // BeginInvokeShutdown only queues the shutdown on the UI thread, so Dispose does not
            // wait for it; once it runs, app.Run returns and the UI thread ends.
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }

        public void Dispose()
        {
            // The dispatcher shutdown is queued first, then every stacked subscription is popped
            // and disposed until the stack is empty.
            ShutdownUiDispatcher();

            while (subscriptions.Count > 0) subscriptions.Pop().Dispose();
        }

        /// <summary>
        /// Looked up anew on each access by matching the payment system key; yields null while no
        /// payment type with that key exists.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetPaymentTypes()
                    .FirstOrDefault(x => PluginContext.Operations.GetPaymentSystemKey(x) == LorbebexPaymentProcessor.PAYMENT_SYSTEM_KEY);

        public static IPaymentType DiscountType => PluginContext.Operations.GetPaymentTypes()
            .FirstOrDefault(x => PluginContext.Operations.GetPaymentSystemKey(x) == LorbebexDiscountPaymentProcessor.PAYMENT_SYSTEM_KEY);

        /// <summary>
        /// The steps run in order. The settings file is checked before LogSettings and InitServices
        /// read Properties.Settings, and InitServices runs before the Websocket is built because
        /// the socket takes its managers.
        /// </summary>
        public SolbeTia()
        {
            InitializeUiDispatcher();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            subscriptions = new Stack<IDisposable>();

            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Uses the file version of the executing assembly, read from the assembly's location
            // on disk.
            FileVersion = FileVersionInfo.GetVersionInfo(asm.Location).FileVersion;

            SettingsManager.CheckSettingsFile();

            LogSettings();

            InitServices();

            socket = new Websocket(settingsManager, ordersManager, troubleManager, commandHandlerFactory);

            // Keeps CurrentScreen up to date so the external operations can find the order pay
            // screen.
            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(ScreenChanged));
            {
                var processor = new LorbebexPaymentProcessor();
                // Both processors are registered on every terminal, as non-fiscal, with
                // shouldConfigurePaymentOnServer false; each registration's handle goes on the
                // stack.
                subscriptions.Push(
                    PluginContext.Operations.RegisterPaymentSystem(processor, shouldConfigurePaymentOnServer: false,
                        FiscalPaymentTypeGroup.NotFiscal));

                var discountProcessor = new LorbebexDiscountPaymentProcessor();
                subscriptions.Push(
                    PluginContext.Operations.RegisterPaymentSystem(discountProcessor, shouldConfigurePaymentOnServer: false,
                        FiscalPaymentTypeGroup.NotFiscal));

                _logger.Info($"Registered payment types: {PluginContext.Operations.GetPaymentTypes().ToJson()}");
            }

            // Only the main terminal runs the socket, the code-entry menu, the timer and the
            // session report.
            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                // Either way the socket is pushed exactly once: ConnectToWebsocket pushes it after
                // starting it, and the else branch pushes it unstarted so Dispose still releases
                // it.
                if (Properties.Settings.Default.connect_to_socket)
                {
                    ConnectToWebsocket();
                }
                else
                {
                    subscriptions.Push(socket);
                }

                subscriptions.Push(
                    PluginContext.Operations.AddButtonToPluginsMenu("Lorbebex - настройка", ReloadSettingsByUser)
                );

                // The first check runs 60 seconds after startup, then one runs every 15 seconds on
                // a thread-pool thread; disposing the stacked timer stops it.
                subscriptions.Push(new Timer(CheckAndReconnectSocket, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(15)));

                // PaymentType is read once here, so the report manager gets whatever matches at
                // construction time, null included.
                sessionReportManager = new SessionReportManager(settingsManager, PaymentType);
                subscriptions.Push(sessionReportManager);
            }
            else
            {
                subscriptions.Push(
                    PluginContext.Operations.AddButtonToPluginsMenu(
                        "Lorbebex - получить настройки в ГК",
                         x =>
                         {
                             // On non-main terminals the menu item only asks the main terminal for
                             // its settings and applies them.
                             settingsManager.GetAndApplySettingsFromMainTerminal();
                         }
                     )
                );

                // Registered only on non-main terminals, which matches SetSocketStateToTerminals
                // calling every terminal except the host.
                subscriptions.Push(
                    PluginContext.Operations.RegisterExternalOperation<bool, string>(ServiceName, "SetSocketState",
                      new Func<(bool SocketState, string SenderWorkstation, int Timeout, Guid ThreadId), string>(SetSocketState)
                     )
                );
            }
            // Pay, GetCurrentOrder and BeginPayment are registered on every terminal, whatever its
            // role.
            subscriptions.Push(
                PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, "Pay",
                  new Func<(string Argument, string SenderWorkstation, int Timeout, Guid ThreadId), string>(Payment)
                 )
            );
            subscriptions.Push(
                PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, "GetCurrentOrder",
                  new Func<(string Argument, string SenderWorkstation, int Timeout, Guid ThreadId), string>(GetCurrentOrder)
                 )
            );
            subscriptions.Push(
                PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, "BeginPayment",
                  new Func<(string Argument, string SenderWorkstation, int Timeout, Guid ThreadId), string>(BeginPayment)
                 )
            );

        }
        /// <summary>
        /// Ignores its argument. It returns "ORDER_NOT_FOUND" unless wait_for_payment is exactly
        /// true; otherwise it sets payment_started and returns null as success.
        /// </summary>
        private string BeginPayment((string Argument, string SenderWorkstation, int Timeout, Guid ThreadId) ctx)
        {
            if (LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment != true)
                return "ORDER_NOT_FOUND";
            LorbebexPaymentProcessor.OrderPayInfo.payment_started = true;
            return null;
        }
        /// <summary>
        /// Works only while the current screen is an order pay screen; the screen's order is
        /// converted with OrderConverter and returned as JSON.
        /// </summary>
        private string GetCurrentOrder((string Argument, string SenderWorkstation, int Timeout, Guid ThreadId) ctx)
        {
            var paymentData = JsonConvert.DeserializeObject<PaymentRequest>(ctx.Argument);
            if (!(CurrentScreen is IOrderPayScreen screen))
            {
                throw new Exception("The order does not exist.");
            }
            return JsonConvert.SerializeObject(OrderConverter.ConvertToOrder(screen.Order, null, true));

        }
        /// <summary>
        /// Checks the request, the screen, the amount and the waiting flag in that order, records
        /// the paid amount, then blocks until the order stops waiting and reports the order's
        /// state.
        /// </summary>
        private string Payment((string Argument, string SenderWorkstation, int Timeout, Guid ThreadId) ctx)
        {
            var paymentData = JsonConvert.DeserializeObject<PaymentRequest>(ctx.Argument);
            if (paymentData == null)
            {
                throw new ArgumentNullException("payment_data");
            }
            if (!(CurrentScreen is IOrderPayScreen screen))
            {
                throw new Exception("The order does not exist.");
            }
            // Amounts within 1 of the remaining sum pass: with ResultSum 1000 and 500 already
            // processed, 500.8 is accepted and 501.5 is rejected.
            var leftTopay = screen.Order.ResultSum - screen.Order.ProcessedPaymentsSum;
            if (Math.Abs(paymentData.amount - leftTopay) > 1)
            {
                throw new Exception($"Sum {paymentData.amount} does not match order total {leftTopay}");
            }
            if (LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment != true)
            {
                throw new Exception(" Order is not waiting for payment");
            }
            // Sets paid and then blocks the calling thread, polling every 100 ms, until
            // wait_for_payment is no longer true; nothing here bounds the wait.
            LorbebexPaymentProcessor.OrderPayInfo.paid = paymentData.amount;
            while (LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment == true)
            {
                Thread.Sleep(100);
            }
            // After waiting another second, the order is re-read by id rather than taken from the
            // screen, so the response shows the host's copy after the payment.
            Thread.Sleep(1000);
            var oid = screen.Order.Id;
            var order = PluginContext.Operations.GetOrderById(oid);
            return JsonConvert.SerializeObject(new PaymentResponse
            {
                orderId = order.Id,
                status = order.Status.ToString(),
                paidAmount = paymentData.amount,
                unPaid = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum),
                crmId = Websocket.CrmId
            });
        }

        /// <summary>
        /// Static and written by the ScreenChanged subscription, while the external operations read
        /// it from their own calls.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        private void ScreenChanged(IScreen screen)
        {
            CurrentScreen = screen;
        }

        private void ConnectToWebsocket()
        {
            // Starts the connection without awaiting it; any exception from the task is only
            // logged.
            socket.InitSocketAsync().LogExceptions();
            subscriptions.Push(socket);
        }

        /// <summary>
        /// Logs only when the flag actually changes, and returns null as the operation's result.
        /// </summary>
        private string SetSocketState((bool SocketState, string SenderWorkstation, int Timeout, Guid ThreadId) ctx)
        {
            if (SocketState != ctx.SocketState)
            {
                _logger.Info($"Socket state changed {ctx.SocketState}");
                SocketState = ctx.SocketState;
            }
            return null;
        }

        /// <summary>
        /// Calls SetSocketState on each terminal of the host's group except this one. A failed call
        /// is counted and swallowed, so one unreachable terminal does not stop the rest. For
        /// example, if 1 of 3 calls fails, a single warning says "1 of 3" with the last exception
        /// type.
        /// </summary>
        private void SetSocketStateToTerminals(bool state)
        {
            var terminalsAmount = 0;
            var failedToCallAmount = 0;
            string lastError = null;

            var terminals = PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup());

            foreach (var terminal in terminals)
            {
                var isThisHostTerminal = terminal.Id == PluginContext.Operations.GetHostTerminal()?.Id;
                if (isThisHostTerminal) continue;

                terminalsAmount++;
                try
                {
                    PluginContext.Operations.CallExternalOperation<bool, string>(MODULE_ID, ServiceName, "SetSocketState", state, terminal);
                }
                catch (Exception e)
                {
                    lastError = e.GetType().Name;
                    failedToCallAmount++;
                }
            }

            if (failedToCallAmount > 0)
            {
                _logger.Warn($"Socket state sync errors: {failedToCallAmount} of {terminalsAmount} terminals. Last error: {lastError}");
            }
        }

        /// <summary>
        /// Timer callback. The setting is read on each tick, so turning connect_to_socket on or off
        /// takes effect at the next check.
        /// </summary>
        private void CheckAndReconnectSocket(object state)
        {
            try
            {
                // if the user has manually disabled websocket connection we should do nothing
                if (!Properties.Settings.Default.connect_to_socket) return;

                var currentState = socket.State;
                _logger.Info($"Socket state is {currentState}", nameof(CheckAndReconnectSocket));

                // get a new server name (if it was changed)
                var newServerName = settingsManager.GetAndUpdateWebSocketServerAddress();
                var shouldSwitchServer = false;
                // Switches only to a non-empty address that differs from the socket's current
                // server.
                if (!string.IsNullOrEmpty(newServerName) && newServerName != socket.Server)
                {
                    _logger.Info("Переключаем на новый сервер", nameof(CheckAndReconnectSocket));
                    shouldSwitchServer = true;
                }

                // if the socket has disconnected we should reconnect it
                var socketState = socket.State;
                // Only Connecting and Open count as up; every other state, None included, counts
                // as disconnected.
                var shouldBeDisconnected = socketState != WebSocketState.Connecting
                                           && socketState != WebSocketState.Open;
                if (shouldBeDisconnected)
                {
                    // Adds a trouble only on the change from connected to disconnected:
                    // SocketState is set false just after, so later ticks while still down add
                    // none.
                    if (SocketState)
                        troubleManager.AddTrouble(PluginTroubleType.WebSocketDisconnected, socket.CloseStatusDescription);
                    SocketState = false;
                    // The state is sent to the other terminals on every tick, not only when it
                    // changes.
                    SetSocketStateToTerminals(false);
                }
                else
                {
                    SocketState = true;
                    SetSocketStateToTerminals(true);
                }

                // reconnecting to websocket
                if (shouldSwitchServer || shouldBeDisconnected)
                {
                    // Reconnects when the server address changed or the socket is down; the task
                    // is not awaited.
                    socket.InitSocketAsync().LogExceptions();
                }

                // send callback after reconnection
                if (shouldBeDisconnected) socket.SendCallbackIfRequired();
            }
            catch (Exception e)
            {
                // Catches everything so no exception escapes the timer's thread-pool callback; the
                // next tick tries again.
                _logger.Error("Error while checking and reconnecting socket", e, nameof(CheckAndReconnectSocket));
            }
        }

        /// <summary>
        /// The dialog takes a decimal code from 100000 to 999999, a scanned barcode or a card
        /// track. Once the settings arrive, the websocket is turned on and the settings are synced
        /// to the group.
        /// </summary>
        private void ReloadSettingsByUser((IViewManager viewManager, IReceiptPrinter printer) ctx)
        {
            var result = ctx.viewManager.ShowExtendedInputDialog(
                "Lorbebex настройка",
                "Введите код получения настроек или отсканируйте выданный QR код",
                 new ExtendedInputDialogSettings { NumericInputMode = NumericInputMode.Decimal, TabTitleNumericString = "Код", MinDecimalValue = 100000, MaxDecimalValue = 999999, EnableCardSlider = true }
             );

            if (result == null)
                return;

            // Uses whichever result type came back; any other type leaves CODE null, and it is
            // passed to Connect as is.
            var CODE = (result as StringInputDialogResult)?.Result ?? (result as BarcodeInputDialogResult)?.Barcode ?? (result as CardInputDialogResult)?.Track2;

            ctx.viewManager.ChangeProgressBarMessage("Получение настроек");

            var settingsResponse = settingsManager.Connect(CODE, out string error);

            // A response without data replaces any error from Connect with the response's message,
            // then its status, then a generic text.
            if (settingsResponse?.data == null)
            {
                error = settingsResponse?.message ?? settingsResponse?.status ?? "Ошибка";
            }

            if (!string.IsNullOrEmpty(error))
            {
                // Shows only the JSON part's "message" field. For example, `HTTP 400:
                // {"message":"bad code"}` shows "bad code"; if that part does not parse, or has no
                // message, the JSON part is shown as is.
                if (error.Contains("{"))
                {
                    var jsonPart = error.Substring(error.IndexOf('{'));
                    try
                    {
                        error = (JsonConvert.DeserializeObject<JObject>(jsonPart)?.GetValue("message"))?.ToString() ?? jsonPart;
                    }
                    catch (JsonException)
                    {
                        error = jsonPart;
                    }
                }
                ctx.viewManager.ShowErrorPopup(error);
                return;
            }

            // Turning the setting on lets the timer start the socket on its next tick, even though
            // ConnectToWebsocket was not called at startup.
            if (!Properties.Settings.Default.connect_to_socket)
            {
                Properties.Settings.Default.connect_to_socket = true;
                SettingsSaver.SafeSaveSettings();
            }

            ctx.viewManager.ChangeProgressBarMessage("Обновляем и синхронизируем настройки с остальными терминалами");
            settingsManager.ApplyAndSyncMainTerminalSettings(settingsResponse, ctx.viewManager);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                _logger.Error("Unhandled exception in plugin", ex, nameof(CurrentDomain_UnhandledException));
            }
            else
            {
                _logger.Error($"Unhandled exception in plugin: {e.ExceptionObject}", null, nameof(CurrentDomain_UnhandledException));
            }
        }

        /// <summary>
        /// Logs every setting on one line, with the pin reduced by MaskSecret and the multi-line
        /// texts flattened by GetTextForLog. A failure is logged and not rethrown, so the
        /// constructor carries on.
        /// </summary>
        private void LogSettings()
        {
            try
            {
                _logger.Info(
                    $"Current settings: pin = {MaskSecret(Properties.Settings.Default.pin)}, " +
                    $"websocket_server = {Properties.Settings.Default.websocket_server}, " +
                    $"{nameof(Properties.Settings.Default.print_precheque)} = {Properties.Settings.Default.print_precheque}, " +
                    $"precheque_url = {Properties.Settings.Default.precheque_url}, " +
                    $"precheque_qr_type = {Properties.Settings.Default.precheque_qr_type}, " +
                    $"precheque_qr_before_text = {GetTextForLog(Properties.Settings.Default.precheque_qr_before_text)}, " +
                    $"precheque_qr_after_text = {GetTextForLog(Properties.Settings.Default.precheque_qr_after_text)}, " +
                    $"{nameof(Properties.Settings.Default.timeout)} = {Properties.Settings.Default.timeout}, " +
                    $"{nameof(Properties.Settings.Default.connect_to_socket)} = {Properties.Settings.Default.connect_to_socket}, " +
                    $"cloudSettings_Url = {Properties.Settings.Default.cloudSettings_Url}, " +
                    $"qr_size = {Properties.Settings.Default.qr_size}, " +
                    $"{nameof(Properties.Settings.Default.qr_split_footer)} = {Properties.Settings.Default.qr_split_footer}, " +
                    $"{nameof(Properties.Settings.Default.fastcheque_payment_wait_timeout)} = {Properties.Settings.Default.fastcheque_payment_wait_timeout}, " +
                    $"{nameof(Properties.Settings.Default.fastcheque_payment_cancel_delay)} = {Properties.Settings.Default.fastcheque_payment_cancel_delay}, " +
                    $"saved_websocket_server = {Properties.Settings.Default.saved_websocket_server}",
                    nameof(LogSettings));
            }
            catch (Exception ex)
            {
                _logger.Error("Error on log settings", ex, nameof(LogSettings));
            }
        }

        /// <summary>
        /// Logs only whether a value is present, never the value itself.
        /// </summary>
        internal static string MaskSecret(string value)
        {
            return string.IsNullOrEmpty(value) ? "<empty>" : "<set>";
        }

        /// <summary>
        /// Joins the trimmed non-empty lines with " | ": "  Hello \r\n\r\n World " becomes "Hello |
        /// World", and null or whitespace gives "&lt;empty&gt;".
        /// </summary>
        internal static string GetTextForLog(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "<empty>";

            // replace multi-line text with a single line and remove beginning/trailing whitespaces
            var lines = value.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            var singleLine = string.Join(" | ", lines.Select(line => line.Trim()).Where(line => line.Length > 0));

            return !string.IsNullOrEmpty(singleLine) ? singleLine : "<empty>";
        }

        /// <summary>
        /// SettingsManager is created and initialised first because most of the services below take
        /// it. SettingsManager is given the names of the precheque and fastcheque settings.
        /// </summary>
        private void InitServices()
        {
            settingsManager = new SettingsManager(
                MODULE_ID,
                ServiceName,
                new[] { nameof(Properties.Settings.Default.print_precheque), nameof(Properties.Settings.Default.precheque_url),
                    nameof(Properties.Settings.Default.precheque_qr_type), nameof(Properties.Settings.Default.precheque_qr_before_text),
                    nameof(Properties.Settings.Default.precheque_qr_after_text), nameof(Properties.Settings.Default.fastcheque_payment_wait_timeout),
                    nameof(Properties.Settings.Default.fastcheque_payment_cancel_delay)});

            settingsManager.Init();
            subscriptions.Push(settingsManager);

            ordersManager = new OrdersManager();

            ordersManager.Init();
            subscriptions.Push(ordersManager);

            billChequePrinter = new BillChequePrinter(new PrechequeQRProvider(settingsManager));

            billChequePrinter.Init();
            subscriptions.Push(billChequePrinter);

            troubleManager = new TroubleManager(settingsManager);

            subscriptions.Push(troubleManager);

            ordersSessionsManager = new OrdersSessionsManager();

            subscriptions.Push(ordersSessionsManager);

            // The factory gets the same manager instances that the Websocket receives in the
            // constructor.
            commandHandlerFactory = new CommandHandlerFactory(settingsManager, ordersManager, troubleManager, ordersSessionsManager);

            // The socket and the commands of the terminals group are the main terminal's: the others send no socket state.
            var isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
            // The lambda reads the socket field when it is called, not now. The socket is assigned
            // only after InitServices returns, so an earlier call gets None and null through the
            // null checks; non-main terminals pass no function at all.
            pingManager = new PingManager(settingsManager, isMainTerminal
                ? () => (socket?.State ?? WebSocketState.None, socket?.CloseStatusDescription)
                : (Func<(WebSocketState, string)>)null);
            subscriptions.Push(pingManager);

            // Remote commands run only on the main terminal.
            if (isMainTerminal)
            {
                remoteCommandManager = new RemoteCommandManager(settingsManager);
                subscriptions.Push(remoteCommandManager);
            }

            paymentRegisterProcessor = new PaymentRegisterProcessor(new PaymentRegisterOptions
            {
                PaymentConfigurationId = PAYMENT_CONFIGURATION_ID,
                PaymentSystemName = LorbebexPaymentProcessor.PAYMENT_SYSTEM_NAME,
                PaymentSystemKey = LorbebexPaymentProcessor.PAYMENT_SYSTEM_KEY
            });
            subscriptions.Push(paymentRegisterProcessor);
            // Each processor is pushed before its registration starts, so Dispose releases it even
            // while the registration is running; registration errors are only logged.
            paymentRegisterProcessor.Register().LogExceptions();

            discountRegisterProcessor = new PaymentRegisterProcessor(new PaymentRegisterOptions
            {
                PaymentConfigurationId = DISCOUNT_CONFIGURATION_ID,
                PaymentSystemName = LorbebexDiscountPaymentProcessor.PAYMENT_SYSTEM_NAME,
                PaymentSystemKey = LorbebexDiscountPaymentProcessor.PAYMENT_SYSTEM_KEY
            });
            subscriptions.Push(discountRegisterProcessor);
            discountRegisterProcessor.Register().LogExceptions();
        }
    }
}
