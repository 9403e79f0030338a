using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.SolbeTia;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.SolbeTia.WebSocket;
using Brarovo.Front.Api.Stub;
using Brarovo.Front.Api.UI;
using FrontHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>
    /// Runs 001 (SolbeTia) in this process on the host stand-in, against its own servers stand-in (stubs/Servers) on a
    /// free port. The plug-in's constructor starts with the WPF UI thread, which Mono can't run: the plug-in is made
    /// without it, and the constructor's other steps run as written, by reflection.
    /// </summary>
    public sealed class SolbeTiaRun : IDisposable
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly Process server;
        private readonly StringWriter output = new StringWriter();
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        /// <summary>Starts the servers stand-in and a host on the main terminal or on the other one.</summary>
        public SolbeTiaRun(bool mainTerminal)
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            server = FrontHostRun.StartServers(out var port);
            Url = $"http://127.0.0.1:{port}";

            Host = new Host(new QueueReader(Answers), output, Path.Combine(directory, "data/SolbeTia"));
            Host.Restaurant.CurrentModuleId = SolbeTia.MODULE_ID;
            Host.Restaurant.PluginName = typeof(SolbeTia).Assembly.GetName().Name;
            if (!mainTerminal)
                Host.Restaurant.HostTerminalId = Host.Restaurant.Terminals.Single(x => x.Id != Host.Restaurant.MainTerminalId).Id;
            // The settings a config file would give: the service and the cloud settings at the stand-in.
            Settings["websocket_server"] = "ws://127.0.0.1:" + port;
            Settings["cloudSettings_Url"] = Url;
            Settings["saved_websocket_server"] = "";
            Settings["connect_to_socket"] = true;
            Settings["print_precheque"] = false;
            SolbeTia.SocketState = false;
        }

        public string Url { get; }
        /// <summary>The lines the host's dialogs read as the user's answers.</summary>
        public ConcurrentQueue<string> Answers { get; } = new ConcurrentQueue<string>();
        public Host Host { get; }
        public Restaurant Restaurant => Host.Restaurant;
        public SolbeTia Plugin { get; private set; }
        public string Output => output.ToString();

        public static ApplicationSettingsBase Settings => (ApplicationSettingsBase)typeof(SolbeTia).Assembly
            .GetType("Brarovo.Front.Api.SolbeTia.Properties.Settings").GetProperty("Default").GetValue(null);

        /// <summary>Connects the restaurant to the payment service with a code the service issued.</summary>
        public void Connect() => Send("POST", "/api/lorbebex/connect", new JObject { ["crmId"] = Restaurant.CrmId, ["code"] = IssueCode() }.ToString());

        public string IssueCode() => Send("POST", "/stand-in/lorbebex/codes");

        public string Send(string method, string path, string body = null)
        {
            var request = WebRequest.Create(Url + path);
            request.Method = method;
            if (body != null)
            {
                request.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            else if (method != "GET")
                request.ContentLength = 0;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>Makes the plug-in as the host does, but from behind the constructor's first line (the WPF UI thread).</summary>
        public SolbeTia Start()
        {
            var plugin = (SolbeTia)FormatterServices.GetUninitializedObject(typeof(SolbeTia));
            Plugin = plugin;
            Set("subscriptions", subscriptions);
            AppDomain.CurrentDomain.UnhandledException += (UnhandledExceptionEventHandler)Method<UnhandledExceptionEventHandler>("CurrentDomain_UnhandledException");
            SolbeTia.FileVersion = FileVersionInfo.GetVersionInfo(typeof(SolbeTia).Assembly.Location).FileVersion;
            SettingsManager.CheckSettingsFile();
            Call("LogSettings");
            Call("InitServices");
            var settingsManager = (SettingsManager)Get("settingsManager");
            Set("socket", Activator.CreateInstance(typeof(Websocket), settingsManager, Get("ordersManager"), Get("troubleManager"), Get("commandHandlerFactory")));

            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(Method<Action<IScreen>>("ScreenChanged")));
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(new LorbebexPaymentProcessor(), shouldConfigurePaymentOnServer: false, FiscalPaymentTypeGroup.NotFiscal));
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(new LorbebexDiscountPaymentProcessor(), shouldConfigurePaymentOnServer: false, FiscalPaymentTypeGroup.NotFiscal));
            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                if ((bool)Settings["connect_to_socket"])
                    Call("ConnectToWebsocket");
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Lorbebex - настройка", Method<Action<(IViewManager, IReceiptPrinter)>>("ReloadSettingsByUser")));
                subscriptions.Push(new Timer(Method<TimerCallback>("CheckAndReconnectSocket"), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(15)));
                var sessionReportManager = typeof(SolbeTia).Assembly.GetType("Brarovo.Front.Api.SolbeTia.SessionReport.SessionReportManager");
                subscriptions.Push((IDisposable)Activator.CreateInstance(sessionReportManager, Members, null, new object[] { settingsManager, SolbeTia.PaymentType }, null));
            }
            else
            {
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Lorbebex - получить настройки в ГК", x => settingsManager.GetAndApplySettingsFromMainTerminal()));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<bool, string>(SolbeTia.ServiceName, "SetSocketState",
                    Method<Func<(bool, string, int, Guid), string>>("SetSocketState")));
            }
            foreach (var (operation, method) in new[] { ("Pay", "Payment"), ("GetCurrentOrder", "GetCurrentOrder"), ("BeginPayment", "BeginPayment") })
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(SolbeTia.ServiceName, operation,
                    Method<Func<(string, string, int, Guid), string>>(method)));
            return plugin;
        }

        /// <summary>Calls one of the plug-in's external operations as another terminal would.</summary>
        public string Call<T>(string operation, T argument) =>
            Restaurant.CallExternalOperation<T, string>(SolbeTia.MODULE_ID, SolbeTia.ServiceName, operation, argument);

        /// <summary>Presses a plug-ins menu button; its dialogs take the queued answers.</summary>
        public void Press(string caption) => Restaurant.Buttons.Single(x => x.Caption == caption).Press(new ConsoleViewManager(Host));

        /// <summary>Registers an operation of another terminal's plug-in, which records what it is sent.</summary>
        public List<T> Terminal<T>(string operation, string answer = null)
        {
            var received = new List<T>();
            subscriptions.Push(Restaurant.RegisterExternalOperation<T, string>(SolbeTia.ServiceName, operation, x => { received.Add(x.request); return answer; }));
            return received;
        }

        public object Get(string field) => typeof(SolbeTia).GetField(field, Members).GetValue(Plugin);
        private void Set(string field, object value) => typeof(SolbeTia).GetField(field, Members).SetValue(Plugin, value);
        public void Call(string method, params object[] arguments) => typeof(SolbeTia).GetMethod(method, Members).Invoke(Plugin, arguments);
        private T Method<T>(string name) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), Plugin, typeof(SolbeTia).GetMethod(name, Members));

        public void Dispose()
        {
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            server.Kill();
            server.Dispose();
        }
    }

    public class SolbeTiaTests
    {
        private static object Setting(string name) => SolbeTiaRun.Settings[name];

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MainTerminalStartAppliesTheServiceSettingsAndRegistersItsParts(bool connected)
        {
            using (var run = new SolbeTiaRun(true))
            {
                if (connected)
                    run.Connect();
                run.Start();
                Assert.Equal("ws://" + run.Url.Substring("http://".Length), Setting("saved_websocket_server"));
                Assert.Equal(connected, Setting("print_precheque"));
                Assert.Equal(connected, Setting("connect_to_socket"));
                Assert.Equal(new[] { "LorbebexDiscount", "LorbebexPayment" }, run.Restaurant.PaymentSystemKeys.OrderBy(x => x));
                Assert.Equal("Lorbebex", SolbeTia.PaymentType.Name);
                Assert.Equal(new[] { "Lorbebex - настройка" }, run.Restaurant.Buttons.Select(x => x.Caption));
                Assert.Equal(new[] { "BeginPayment", "GetCurrentOrder", "GetSettings", "Pay" },
                    run.Restaurant.GetExternalOperations().Where(x => x.Item1 == SolbeTia.MODULE_ID).Select(x => x.Item3).OrderBy(x => x));
            }
        }

        [Fact]
        public void OtherTerminalTakesTheSettingsOfTheMainTerminal()
        {
            using (var run = new SolbeTiaRun(false))
            {
                run.Terminal<string>("GetSettings", "{\"print_precheque\":true,\"fastcheque_payment_wait_timeout\":60}");
                run.Start();
                Assert.Equal(true, Setting("print_precheque"));
                Assert.Equal(60, Setting("fastcheque_payment_wait_timeout"));
                Assert.Equal(false, Setting("connect_to_socket"));
                Assert.Contains("Lorbebex - получить настройки в ГК", run.Restaurant.Buttons.Select(x => x.Caption));

                run.Call("SetSettings", "{\"precheque_url\":\"http://127.0.0.1/qr\",\"fastcheque_payment_cancel_delay\":5}");
                Assert.Equal("http://127.0.0.1/qr", Setting("precheque_url"));
                Assert.Equal(5, Setting("fastcheque_payment_cancel_delay"));
                run.Call("SetSocketState", true);
                Assert.True(SolbeTia.SocketState);
            }
        }

        [Theory]
        [InlineData("{0}")]
        [InlineData("barcode {0}")]
        [InlineData("123")]
        public void SettingsMenuConnectsWithAnIssuedCode(string answer)
        {
            using (var run = new SolbeTiaRun(true))
            {
                run.Start();
                var pushed = run.Terminal<string>("SetSettings");
                var issued = answer.Contains("{0}");
                run.Answers.Enqueue(string.Format(answer, issued ? run.IssueCode() : ""));
                run.Press("Lorbebex - настройка");
                Assert.Equal(issued, Setting("print_precheque"));
                Assert.Equal(issued, Setting("connect_to_socket"));
                if (issued)
                {
                    Assert.Contains("[ok popup] Lorbebex настройка", run.Output);
                    Assert.Equal(true, JObject.Parse(pushed.Single())["print_precheque"]);
                }
                else
                {
                    Assert.Contains("[error popup] Неверный код подключения", run.Output);
                    Assert.Empty(pushed);
                }
            }
        }

        [Fact]
        public async Task PayScreenOperationsFollowThePaymentThatWaits()
        {
            using (var run = new SolbeTiaRun(true))
            {
                run.Start();
                LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment = false;
                Assert.Equal("ORDER_NOT_FOUND", run.Call("BeginPayment", (string)null));
                run.Restaurant.ShowScreen(null);
                Assert.Equal("The order does not exist.", Assert.Throws<Exception>(() => run.Call("GetCurrentOrder", "{}")).Message);

                var order = run.Restaurant.AddOrder(new Order { Tables = { run.Restaurant.Sections[0].Tables[0] }, FullSum = 500, ResultSum = 500 });
                run.Restaurant.ShowScreen(new OrderPayScreen { Order = order });
                var current = JObject.Parse(run.Call("GetCurrentOrder", "{}"));
                Assert.Equal(order.Id.ToString(), (string)current["orderId"]);
                Assert.Equal(500m, (decimal)current["unPaid"]);

                // What the LorbebexPayment processor sets while the cashier's payment waits (SolbeTiaServicesTests runs the processor).
                LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment = true;
                Assert.Null(run.Call("BeginPayment", (string)null));
                Assert.True(LorbebexPaymentProcessor.OrderPayInfo.payment_started);
                var pay = Task.Run(() => run.Call("Pay", $"{{\"orderId\":\"{order.Id}\",\"amount\":500}}"));
                SpinWait.SpinUntil(() => LorbebexPaymentProcessor.OrderPayInfo.paid == 500, 5000);
                Assert.Equal(500, LorbebexPaymentProcessor.OrderPayInfo.paid);
                run.Restaurant.AddExternalPaymentItem(500, true, null, null, SolbeTia.PaymentType, order, null, null);
                run.Restaurant.PayOrder(order, true, null, null);
                LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment = false;
                var paid = JObject.Parse(await pay);
                Assert.Equal("Closed", (string)paid["status"]);
                Assert.Equal(0m, (decimal)paid["unPaid"]);
            }
        }

        [Fact]
        public void CurrentOrderWithoutATableIsSent()
        {
            using (var run = new SolbeTiaRun(true))
            {
                run.Start();
                var order = run.Restaurant.AddOrder(new Order { FullSum = 300, ResultSum = 300 });
                run.Restaurant.ShowScreen(new OrderPayScreen { Order = order });
                var current = JObject.Parse(run.Call("GetCurrentOrder", "{}"));
                Assert.Equal(order.Id.ToString(), (string)current["orderId"]);
                Assert.Equal("", (string)current["tableNumber"]);
            }
        }

        [Fact]
        public void EachTickRefreshesAndSavesTheWebsocketAddress()
        {
            using (var run = new SolbeTiaRun(true))
            {
                run.Connect();
                run.Start();
                var told = run.Terminal<bool>("SetSocketState");
                var address = "ws://127.0.0.1:" + new Uri(run.Url).Port + "/v2";
                run.Send("PUT", "/stand-in/cloud-settings", new JObject { ["websocket_server"] = address }.ToString());
                run.Call("CheckAndReconnectSocket", (object)null);
                Assert.Equal(address, Setting("saved_websocket_server"));
                Assert.Equal(address, ((SettingsManager)run.Get("settingsManager")).WebSocketServer);
                Assert.Contains("Переключаем на новый сервер", run.Output);
                Assert.Equal(new[] { SolbeTia.SocketState }, told);
            }
        }

        [Theory]
        [InlineData("wss://payment-ws.example", "https://payment-ws.example")]
        [InlineData("ws://127.0.0.1:7080", "http://127.0.0.1:7080")]
        public void PaymentServiceAddressComesFromTheWebsocketAddress(string websocket, string server)
        {
            new Host(new StringReader(""), new StringWriter(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data/SolbeTia"));
            SolbeTiaRun.Settings["saved_websocket_server"] = "";
            SolbeTiaRun.Settings["websocket_server"] = websocket;
            Assert.Equal(server, new SettingsManager(SolbeTia.MODULE_ID, SolbeTia.ServiceName).Server);

            // No saved address and no answer from the cloud settings: the address in the settings stays.
            SolbeTiaRun.Settings["cloudSettings_Url"] = "http://127.0.0.1:9";
            var manager = new SettingsManager(SolbeTia.MODULE_ID, SolbeTia.ServiceName);
            manager.GetAndUpdateWebSocketServerAddress();
            Assert.Equal(server, manager.Server);
        }
    }
}
