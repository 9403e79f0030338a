using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SolbeTia;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.PaymentRegister;
using Brarovo.Front.Api.SolbeTia.PaymentRegister.Options;
using Brarovo.Front.Api.SolbeTia.RemoteCommands;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Enums;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;
using Brarovo.Front.Api.SolbeTia.WebSocket;
using Brarovo.Front.Api.Stub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>001 (SolbeTia), its services: the processors, the bill QR, the reports, the ping, remote commands and logs.</summary>
    public class SolbeTiaServicesTests
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const string ActivateRoute = "BraratroWeb/api/internal/plugin-payment-configurator/configuration-activate";

        /// <summary>The host's log folder, as the plug-in reads it; the tests write their own log file there.</summary>
        private static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "braratro", "CashServer", "Logs");

        private static Order TableOrder(SolbeTiaRun run, decimal sum, bool fastFood = false) =>
            run.Restaurant.AddOrder(new Order { Tables = { run.Restaurant.Sections[0].Tables[0] }, FullSum = sum, ResultSum = sum, IsFastFoodOrder = fastFood });

        private static JArray Received(SolbeTiaRun run, string kind, int count)
        {
            JArray received = null;
            SpinWait.SpinUntil(() => (received = JArray.Parse(run.Send("GET", "/stand-in/plugin/" + kind))).Count >= count, 10000);
            return received;
        }

        private static object Field(object owner, string name) => owner.GetType().GetField(name, Members).GetValue(owner);
        private static object Invoke(object owner, string name, params object[] arguments) => owner.GetType().GetMethod(name, Members).Invoke(owner, arguments);

        private static void Pay(decimal sum, IOrder order) =>
            new LorbebexPaymentProcessor().Pay(sum, order, null, Guid.NewGuid(), null, null, PluginContext.Operations, null, null, null);

        [SolbeTiaWpfFact]
        public async Task PaymentProcessorPassesTableOrdersAndWaitsForFastFoodPayments()
        {
            using (var run = new SolbeTiaRun(true))
            {
                run.Start();
                typeof(SolbeTia).GetMethod("InitializeUiDispatcher", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                var order = TableOrder(run, 500);
                Assert.Contains("Сервис Lorbebex Рестораны недоступен", Assert.Throws<PaymentActionFailedException>(() => Pay(500, order)).Message);
                SolbeTia.SocketState = true;
                Pay(500, order);
                Assert.Equal("Оплачивать можно только весь заказ", Assert.Throws<PaymentActionFailedException>(() => Pay(300, TableOrder(run, 500, true))).Message);

                // Fast food: the payment starts (BeginPayment) and is paid (Pay) from the pay screen, as the service asks.
                var fastFood = TableOrder(run, 500, true);
                run.Restaurant.ShowScreen(new OrderPayScreen { Order = fastFood });
                var paying = Task.Run(() => Pay(500, fastFood));
                Assert.True(SpinWait.SpinUntil(() => LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment, 5000));
                Assert.Null(run.Call("BeginPayment", (string)null));
                var paid = Task.Run(() => run.Call("Pay", $"{{\"orderId\":\"{fastFood.Id}\",\"amount\":500}}"));
                await paying;
                Assert.True(LorbebexPaymentProcessor.OrderPayInfo.payment_succesful);
                Assert.Equal(fastFood.Id.ToString(), (string)JObject.Parse(await paid)["orderId"]);

                // Cancelled by the service, or not paid within the wait.
                paying = Task.Run(() => Pay(500, fastFood));
                Assert.True(SpinWait.SpinUntil(() => LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment, 5000));
                LorbebexPaymentProcessor.OrderPayInfo.cancel = true;
                await Assert.ThrowsAsync<PaymentActionCancelledException>(() => paying);
                SolbeTiaRun.Settings["fastcheque_payment_wait_timeout"] = 1;
                Assert.Equal("Заказ не оплачен", Assert.Throws<PaymentActionFailedException>(() => Pay(500, fastFood)).Message);
                SolbeTiaRun.Settings["fastcheque_payment_wait_timeout"] = 120;
            }
        }

        [Fact]
        public void DiscountProcessorRefusesManualUseAndIsTheDiscountType()
        {
            using (var run = new SolbeTiaRun(true))
            {
                run.Start();
                Assert.Equal("Lorbebex discount", SolbeTia.DiscountType.Name);
                var refused = Assert.Throws<PaymentActionFailedException>(() =>
                    new LorbebexDiscountPaymentProcessor().CollectData(Guid.NewGuid(), SolbeTia.DiscountType.Id, null, null, null, null));
                Assert.Equal("Нельзя добавлять вручную", refused.Message);
            }
        }

        [Fact]
        public void BillGetsTheQrBlockOfItsSettings()
        {
            using (var run = new SolbeTiaRun(true))
            {
                run.Start();
                var order = TableOrder(run, 1250.9m);
                Assert.Empty(run.Restaurant.PrintBillCheque(order));

                SolbeTiaRun.Settings["print_precheque"] = true;
                SolbeTiaRun.Settings["precheque_url"] = "https://pay.example/qr/";
                SolbeTiaRun.Settings["precheque_qr_type"] = "LINK";
                SolbeTiaRun.Settings["precheque_qr_before_text"] = "";
                SolbeTiaRun.Settings["precheque_qr_after_text"] = "Pay here\nand tip";
                SolbeTiaRun.Settings["qr_split_footer"] = false;
                SolbeTiaRun.Settings["qr_size"] = "large";
                var bill = run.Restaurant.PrintBillCheque(order).Single().AfterFooter;
                var qr = bill.Element("qrcode");
                Assert.StartsWith("https://pay.example/qr/", qr.Value);
                Assert.Contains("amount=1250", qr.Value);
                Assert.Contains("orderId=" + order.Id, qr.Value);
                Assert.Contains("restarauntId=", qr.Value);
                Assert.Equal("large", (string)qr.Attribute("size"));
                Assert.Equal(new[] { "Lorbebex Мейрамханалар", "шот төлеу және шайпұл беру", "Pay here", "and tip" }, bill.Elements("center").Select(x => x.Value));

                SolbeTiaRun.Settings["qr_split_footer"] = true;
                SolbeTiaRun.Settings["precheque_qr_type"] = "NPK";
                var split = run.Restaurant.PrintBillCheque(order).Single();
                Assert.Equal(4, split.BeforeFooter.Descendants("center").Count());
                Assert.StartsWith("NPK|" + run.Restaurant.CrmId + "|" + order.Id + "|1250", split.AfterFooter.Value);
                Assert.Equal(order.Id.ToString(), (string)Received(run, "qr", 1).Single()["order"]["orderId"]);
                SolbeTiaRun.Settings["print_precheque"] = false;
                SolbeTiaRun.Settings["qr_split_footer"] = false;
                SolbeTiaRun.Settings["precheque_qr_after_text"] = "";
            }
        }

        [Fact]
        public void ClosingTheCafeSessionSendsTheShiftReport()
        {
            using (var run = new SolbeTiaRun(true))
            {
                run.Start();
                var credentials = run.Restaurant.AuthenticateByPin("12344321");
                run.Restaurant.CloseCafeSession(credentials);
                run.Restaurant.OpenCafeSession(credentials);
                foreach (var (sum, type) in new[] { (500m, SolbeTia.PaymentType), (200m, run.Restaurant.PaymentTypes.First(x => x.Name == "Cash")) })
                {
                    var order = TableOrder(run, sum);
                    run.Restaurant.AddExternalPaymentItem(sum, true, null, null, type, order, null, null);
                    run.Restaurant.PayOrder(order, true, null, null);
                }
                TableOrder(run, 900);
                run.Restaurant.CloseCafeSession(credentials);

                var report = Received(run, "sessionReport", 2).Single(x => (int)x["sessionNumber"] == 2);
                Assert.Equal(2, (int)report["ordersCount"]);
                Assert.Equal(1, (int)report["typeOrdersCount"]);
                Assert.Equal(700m, (decimal)report["resultSum"]);
                Assert.Equal(500m, (decimal)report["typeSum"]);
                Assert.Equal(new[] { "Lorbebex", "Cash" }, report["orders"].Select(x => (string)x["payments"][0]["type"]));
            }
        }

        [Fact]
        public void LostSocketIsATroubleAndThePingCarriesTheSocketState()
        {
            using (var run = new SolbeTiaRun(true))
            {
                // Not connected to the service: the socket is not started.
                run.Start();
                Assert.Equal(WebSocketState.Closed, ((Websocket)run.Get("socket")).State);

                // The minute's ping, as its worker runs it.
                Invoke(run.Get("pingManager"), "BackgroundPingProcess");
                var ping = Received(run, "ping", 1).Single();
                Assert.Equal((int)WebSocketState.Closed, (int)ping["state"]["webSocket"]["state"]);
                Assert.Equal("Native socket is null", (string)ping["state"]["webSocket"]["description"]);

                SolbeTiaRun.Settings["connect_to_socket"] = true;
                SolbeTia.SocketState = true;
                run.Call("CheckAndReconnectSocket", (object)null);
                Assert.False(SolbeTia.SocketState);
                var trouble = Received(run, "trouble", 1).Single();
                Assert.Equal(1, (int)trouble["trouble"]);
                Assert.Equal(run.Restaurant.CrmId.ToString(), (string)trouble["crmId"]);
            }
        }

        [Fact]
        public void RemoteCommandsRunAndPostTheirResults()
        {
            using (var run = new SolbeTiaRun(true))
            {
                var unknown = Queue(run, "Reboot", new JObject());
                var undated = Queue(run, "Get_Log", new JObject { ["date"] = "yesterday" });
                run.Start();

                var results = Received(run, "commandResults", 2).ToDictionary(x => (string)x["commandId"]);
                Assert.Equal((int)RemoteCommandResult.Failed, (int)results[unknown]["result"]);
                Assert.Equal("Command type not supported", (string)results[unknown]["description"]);
                Assert.Equal((int)RemoteCommandResult.Failed, (int)results[undated]["result"]);
                Assert.Equal("Parameter 'date' is invalid. Format string to 'yyyy-MM-dd'", (string)results[undated]["description"]);

                // A delayed command runs again on each check until it is done.
                var manager = run.Get("remoteCommandManager");
                var delayed = new DelayedCommand(new RemoteCommandResponse { CommandId = Guid.NewGuid(), Type = "Delayed" });
                delayed.ExecuteAndSetResult();
                Invoke(manager, "AddDelayedCommand", delayed);
                Invoke(manager, "CheckDelayedCommands");
                Invoke(manager, "CheckDelayedCommands");
                Assert.Equal(2, delayed.Runs);
                var done = Received(run, "commandResults", 3).Last();
                Assert.Equal(delayed.Id.ToString(), (string)done["commandId"]);
                Assert.Equal((int)RemoteCommandResult.Success, (int)done["result"]);
            }
        }

        [SolbeTiaWpfFact]
        public async Task LogCommandsUploadTheDaysFilesAndTheLinesOfTheWindow()
        {
            using (var run = new SolbeTiaRun(true))
            {
                var day = DateTime.Today.ToString("yyyy-MM-dd");
                WriteLog($"{day} 11:00:00 before the window", $"{day} 12:00:05 inside the window", "   at a stack trace line", $"{day} 12:30:00 after the window");
                var getLogCommand = Queue(run, "GetLog", new JObject
                {
                    ["date"] = day,
                    ["serviceOptions"] = new JObject { ["url"] = run.Url + "/stand-in/logs/day" }.ToString(),
                });
                run.Start();

                // The remote command GetLog: the day's files, zipped, to the url it names; its result posted.
                Assert.Equal((int)RemoteCommandResult.Success, (int)Received(run, "commandResults", 1).Single(x => (string)x["commandId"] == getLogCommand)["result"]);
                var upload = Received(run, "logs", 1).Single();
                Assert.Equal("PUT", (string)upload["method"]);
                Assert.Equal($"Logs_from_CrmId:{run.Restaurant.CrmId}_{day}.zip", (string)upload["fileName"]);
                Assert.Contains("inside the window", (string)upload["entries"].Single()["text"]);

                // The websocket's GET_LOG and GET_LOG_TEXT, as the socket dispatches them.
                var factory = (CommandHandlerFactory)run.Get("commandHandlerFactory");

                var getLog = new WebSocketRequest { id = Guid.NewGuid(), crmId = run.Restaurant.CrmId.ToString(), pluginMethod = "GET_LOG",
                    data = new JObject { ["date"] = DateTime.Today, ["logTypes"] = 1, ["serviceOptions"] = new JObject { ["url"] = run.Url + "/stand-in/logs/ws" } } };
                var sent = await factory.GetHandler(getLog).Handle(getLog);
                Assert.True(sent.success, sent.description);
                var files = Received(run, "logs", 3).Skip(1);
                Assert.Equal(new[] { "POST", "PUT" }, files.Select(x => (string)x["method"]).OrderBy(x => x));
                Assert.All(files, x => Assert.Equal("ws/" + getLog.id, (string)x["id"]));
                Assert.All(files, x => Assert.Contains("inside the window", (string)x["entries"].Single()["text"]));

                var getText = new WebSocketRequest { id = Guid.NewGuid(), crmId = getLog.crmId, pluginMethod = "GET_LOG_TEXT",
                    data = new JObject { ["url"] = run.Url + "/stand-in/logs/text", ["datetime"] = DateTime.Today.AddHours(12), ["interval"] = 10 } };
                Assert.True((await factory.GetHandler(getText).Handle(getText)).success);
                var text = (string)Received(run, "logs", 5).Last()["text"];
                Assert.Contains("inside the window", text);
                Assert.Contains("at a stack trace line", text);
                Assert.DoesNotContain("before the window", text);
                Assert.DoesNotContain("after the window", text);

                // Nothing uploads without a url: the command answers its failure.
                getText.data.Remove("url");
                var failed = await factory.GetHandler(getText).Handle(getText);
                Assert.False(failed.success);
                Assert.Equal("INTERNAL_ERROR", failed.errorCode);
            }
        }

        [Fact]
        public async Task PaymentTypeIsActivatedInTheCloudUntilItExists()
        {
            using (var run = new SolbeTiaRun(true))
            {
                // The restaurant lacks the payment type: the plug-in's start activates its configuration.
                var paymentType = run.Restaurant.PaymentTypes.Single(x => x.Name == "Lorbebex");
                run.Restaurant.PaymentTypes.Remove(paymentType);
                run.Host.Cloud.Connect();
                run.Host.Cloud.SetAnswer(ActivateRoute, 200, "{\"state\":\"success\"}");
                run.Start();
                var started = (PaymentRegisterProcessor)run.Get("paymentRegisterProcessor");
                SpinWait.SpinUntil(() => started.PaymentRegistered != null, 5000);
                Assert.True(started.PaymentRegistered);
                Assert.Contains(run.Host.Cloud.Posted, x => x.Route == ActivateRoute && x.Body.Contains(SolbeTia.PAYMENT_CONFIGURATION_ID.ToString()));

                // An answer that is neither success nor error waits, until the type exists.
                var options = new PaymentRegisterOptions { PaymentConfigurationId = Guid.NewGuid(), PaymentSystemName = "Lorbebex", PaymentSystemKey = "LorbebexPayment", IntervalMs = 50, RepeatRequestIntervalMs = 10, MaxRetries = 2 };
                run.Host.Cloud.SetAnswer(ActivateRoute, 200, "{\"state\":\"pending\"}");
                using (var waiting = new PaymentRegisterProcessor(options))
                {
                    var register = waiting.Register();
                    await Task.Delay(200);
                    Assert.False(register.IsCompleted);
                    run.Restaurant.PaymentTypes.Add(paymentType);
                    await register;
                    Assert.True(waiting.PaymentRegistered);
                }

                // Errors are retried up to MaxRetries, then the registration fails.
                run.Restaurant.PaymentTypes.Remove(paymentType);
                run.Host.Cloud.SetAnswer(ActivateRoute, 500, "{}");
                var before = run.Host.Cloud.Posted.Count(x => x.Route == ActivateRoute);
                using (var failing = new PaymentRegisterProcessor(options))
                {
                    await failing.Register();
                    Assert.False(failing.PaymentRegistered);
                }
                Assert.Equal(options.MaxRetries + 1, run.Host.Cloud.Posted.Count(x => x.Route == ActivateRoute) - before);
                run.Restaurant.PaymentTypes.Add(paymentType);
            }
        }

        private static string Queue(SolbeTiaRun run, string type, JObject parameters) =>
            run.Send("POST", "/stand-in/plugin/commands", new JObject { ["type"] = type, ["parameters"] = parameters }.ToString());

        private static void WriteLog(params string[] lines)
        {
            Directory.CreateDirectory(LogFolder);
            File.WriteAllLines(Path.Combine(LogFolder, "ObdatecQrPayment.log"), lines);
        }

        /// <summary>Where WPF can't load (Mono), the processor's Pay (its wait window) and the log senders (found among the
        /// assembly's types, WPF ones too) can't run: their jobs are followed by reading the code.</summary>
        public sealed class SolbeTiaWpfFactAttribute : FactAttribute
        {
            public SolbeTiaWpfFactAttribute()
            {
                if (Type.GetType("System.Windows.Window, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") == null)
                    Skip = "WPF (PresentationFramework) can't be loaded here (README, 001)";
            }
        }

        /// <summary>A command that the service's work delays once, then finishes.</summary>
        private sealed class DelayedCommand : BaseRemoteCommand
        {
            public DelayedCommand(RemoteCommandResponse response) : base(response) { }

            public int Runs { get; private set; }

            protected override RemoteCommandExecuteResult Execute() =>
                ++Runs == 1 ? new RemoteCommandExecuteResult(RemoteCommandResult.Delayed, null) : RemoteCommandExecuteResult.Success("done");
        }
    }
}
