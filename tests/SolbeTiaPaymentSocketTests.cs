using System;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SolbeTia;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.WebSocket;
using Brarovo.Front.Api.Stub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>
    /// 001 (SolbeTia), the payment websocket: the plug-in (SolbeTiaRun, main terminal) connected to the payment
    /// service's websocket stand-in, which sends it the requests the tests post and answers its replies.
    /// </summary>
    public class SolbeTiaPaymentSocketTests
    {
        private static SolbeTiaRun Connected(Action<SolbeTiaRun> before = null)
        {
            var run = new SolbeTiaRun(true);
            run.Connect();
            before?.Invoke(run);
            run.Start();
            Wait(() => ((Websocket)run.Get("socket")).State == WebSocketState.Open && (bool)Socket(run)["connected"]);
            return run;
        }

        private static JObject Socket(SolbeTiaRun run) => JObject.Parse(run.Send("GET", "/stand-in/lorbebex/socket"));

        private static JObject Request(SolbeTiaRun run, string method, object data, string id = null, bool drop = false)
        {
            var request = new JObject { ["pluginMethod"] = method, ["data"] = JObject.FromObject(data) };
            if (id != null)
                request["id"] = id;
            return JObject.Parse(run.Send("POST", "/stand-in/lorbebex/requests" + (drop ? "?drop=true" : ""), request.ToString()));
        }

        // The order cache's lists are read here while its worker changes them (as written): a read that meets a change is tried again.
        private static void Wait(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(() =>
        {
            try { return condition(); }
            catch (InvalidOperationException) { return false; }
        }, 15000));

        private static NamedItem Product(SolbeTiaRun run, string name) => run.Restaurant.Products.Single(x => x.Name == name);

        /// <summary>An order of the waiter on a table of the hall, with these products.</summary>
        private static Order OnTable(SolbeTiaRun run, int table, params string[] products)
        {
            var order = run.Restaurant.AddOrder(new Order { Tables = { run.Restaurant.Sections[0].Tables[table - 1] }, Waiter = run.Restaurant.Users[1] });
            foreach (var name in products)
                run.Restaurant.AddItem(order, new OrderProductItem { Product = Product(run, name), Price = Product(run, name).Price });
            return order;
        }

        private static void PayInCash(SolbeTiaRun run, Order order)
        {
            run.Restaurant.AddPayment(order, run.Restaurant.PaymentTypes.Single(x => x.Name == "Cash"), order.ResultSum, prepay: false);
            run.Restaurant.PayOrder(order, true, null, null);
        }

        private static bool Held(SolbeTiaRun run, Order order) => ((OrdersSessionsManager)run.Get("ordersSessionsManager")).GetOrderSession(order.Id) != null;

        private static bool CanChange(SolbeTiaRun run, Order order)
        {
            try
            {
                run.Restaurant.ChangeOrderComment("at the station", order, null);
                return true;
            }
            catch (EntityAlreadyInUseException)
            {
                return false;
            }
        }

        [Fact]
        public async Task ConnectsWithTheTokenReconnectsByTheTimerAndSendsALostReplyByCallback()
        {
            using (var run = Connected())
            {
                var query = (JObject)Socket(run)["query"];
                Assert.Equal(run.Restaurant.CrmId.ToString(), (string)query["crmId"]);
                Assert.Equal(run.Restaurant.DepartmentId.ToString(), (string)query["organizationId"]);
                Assert.Equal(run.Restaurant.Id.ToString(), (string)query["terminalId"]);
                Assert.Equal(SolbeTia.FileVersion, (string)query["version"]);
                var told = run.Terminal<bool>("SetSocketState");

                // The service drops the connection after the request: the reply it sent there is lost.
                var lost = Task.Run(() => Request(run, "getHallPlan", new { includeTables = true }, drop: true));
                var socket = (Websocket)run.Get("socket");
                Wait(() => socket.State != WebSocketState.Open);
                run.Call("CheckAndReconnectSocket", (object)null);
                var reply = await lost;
                Assert.True((bool)reply["success"]);
                Assert.Equal("Hall", (string)reply["data"]["sections"][0]["name"]);
                Assert.Equal((string)reply["id"], (string)JArray.Parse(run.Send("GET", "/stand-in/lorbebex/callbacks")).Single()["id"]);

                Wait(() => socket.State == WebSocketState.Open && (int)Socket(run)["connections"] == 2);
                run.Call("CheckAndReconnectSocket", (object)null);
                Assert.Equal(new[] { false, true }, told);
                Assert.True(SolbeTia.SocketState);
            }
        }

        [Fact]
        public void AnswersOrdersTablesAndTheHallPlan()
        {
            Order open = null, closed = null, billed = null;
            using (var run = Connected(x =>
            {
                open = OnTable(x, 1, "Espresso");
                x.Restaurant.AddItem(open, new OrderCompoundItem
                {
                    PrimaryComponent = new OrderCompoundItemComponent(Product(x, "Margherita"), 1),
                    SecondaryComponent = new OrderCompoundItemComponent(Product(x, "Pepperoni"), 1),
                });
                x.Restaurant.AddItem(open, new OrderServiceItem { Service = Product(x, "Billiards"), Cost = 1500 });
                closed = OnTable(x, 1, "Espresso");
                billed = OnTable(x, 2, "Wine");
                x.Restaurant.BillOrder(billed, null, null);
            }))
            {
                PayInCash(run, closed);
                var table1 = run.Restaurant.Sections[0].Tables[0];
                var orders = Request(run, "getOrders", new { tableId = table1.Id, includeItems = true, status = new[] { "new" } });
                var order = orders["data"]["orders"].Single();
                Assert.Equal(open.Id.ToString(), (string)order["orderId"]);
                Assert.Equal("Vera Waiter", (string)order["waiter"]["name"]);
                Assert.Equal(new[] { "Product", "Compound", "Compound", "Service" }, order["items"].Select(x => (string)x["type"]));
                Assert.Equal(3200m, (decimal)order["items"][1]["sum"] + (decimal)order["items"][2]["sum"]);
                Assert.Equal(4850m, (decimal)order["sum"]);
                Assert.Equal(2, Request(run, "getOrders", new { tableId = table1.Id, status = new[] { "new", "closed" } })["data"]["orders"].Count());
                Assert.Equal("TABLE_NOT_FOUND", (string)Request(run, "getOrders", new { tableId = Guid.NewGuid() })["errorCode"]);

                Assert.Equal(billed.Number, (int)Request(run, "getOrderInfo", new { orderId = billed.Id })["data"]["order"]["number"]);
                Assert.Equal("Bill", (string)Request(run, "getOrderInfo", new { orderId = billed.Id })["data"]["order"]["status"]);
                Assert.Equal("ORDER_NOT_FOUND", (string)Request(run, "getOrderInfo", new { orderId = Guid.NewGuid() })["errorCode"]);
                Assert.Equal("INVALID_INPUT", (string)Request(run, "getOrderInfo", new { })["errorCode"]);

                var tables = Request(run, "getTables", new { sectionId = run.Restaurant.Sections[0].Id, includeOrdersSummary = true })["data"]["tables"];
                Assert.Equal(new[] { 1, 2 }, tables.Select(x => (int)x["number"]));
                Assert.Equal(open.Id.ToString(), (string)tables[0]["ordersSummary"].Single()["orderId"]);
                Assert.Equal(new[] { false, false }, tables.Select(x => (bool)x["isFree"]));
                var hall = Request(run, "getHallPlan", new { includeTables = true })["data"]["sections"].Single();
                Assert.Equal(new[] { false, false }, hall["tables"].Select(x => (bool)x["isFree"]));

                PayInCash(run, billed);
                var free = Request(run, "getTables", new { sectionId = run.Restaurant.Sections[0].Id, onlyFree = true })["data"]["tables"];
                Assert.Equal(new[] { 2 }, free.Select(x => (int)x["number"]));
            }
        }

        [Fact]
        public void BeginPaymentHoldsTheOrderUntilCancelledOrExpired()
        {
            using (var run = Connected())
            {
                var order = OnTable(run, 1, "Espresso");
                var service = new OrderServiceItem { Service = Product(run, "Billiards"), Cost = 1500 };
                run.Restaurant.AddItem(order, service);

                var begun = Request(run, "beginPayment", new { orderId = order.Id, timeout = 60 });
                Assert.True((bool)begun["success"]);
                Assert.Equal(1650m, (decimal)begun["data"]["order"]["unPaid"]);
                Assert.False(service.IsStarted);
                Wait(() => Held(run, order));
                Assert.False(CanChange(run, order));
                Assert.Equal("ORDER_ALREADY_HOLDED", (string)Request(run, "beginPayment", new { orderId = order.Id })["errorCode"]);

                Assert.True((bool)Request(run, "cancelPayment", new { orderId = order.Id })["success"]);
                Wait(() => CanChange(run, order));
                Assert.False(Held(run, order));

                Assert.True((bool)Request(run, "beginPayment", new { orderId = order.Id, timeout = 1 })["success"]);
                Wait(() => Held(run, order));
                Wait(() => CanChange(run, order));
                Assert.False(Held(run, order));
            }
        }

        [Fact]
        public void PayOrderAddsThePaymentAndTheDiscountAndPaysOnce()
        {
            using (var run = Connected())
            {
                var order = OnTable(run, 1, "Margherita");
                var reserve = new Reserve { GuestsCount = 4 };
                order.Reserve = reserve;
                order.EstimatedGuestsCount = 2;
                Assert.True((bool)Request(run, "beginPayment", new { orderId = order.Id })["success"]);
                Wait(() => Held(run, order));

                var id = Guid.NewGuid().ToString();
                var paid = Request(run, "payOrder", new { orderId = order.Id, amount = 2700, discount = 300, bankPaymentId = "b-1" }, id);
                Assert.True((bool)paid["success"]);
                Assert.Equal("Closed", (string)paid["data"]["status"]);
                Assert.Equal(0m, (decimal)paid["data"]["unPaid"]);
                Assert.Equal(new[] { ("Lorbebex", 2700m), ("Lorbebex discount", 300m) }, order.Payments.Select(x => (x.Type.Name, x.Sum)));
                Assert.All(order.Payments, x => Assert.Equal(PaymentStatus.Confirmed, x.Status));
                Assert.Equal("b-1", JObject.Parse(order.Payments[0].AdditionalData.CustomData)["bankPaymentId"]);
                // Sent to the kitchen and billed before it was paid; the reserve takes the order's guests.
                Assert.NotNull(((OrderProductItem)order.Items[0]).PrintTime);
                Assert.Equal((2, 2), (reserve.GuestsCount, order.Guests.Count));
                Wait(() => !Held(run, order));

                // The same request again, or another with the same bank payment: answered, not paid twice.
                Assert.True((bool)Request(run, "payOrder", new { orderId = order.Id, amount = 2700, discount = 300 }, id)["success"]);
                Assert.True((bool)Request(run, "payOrder", new { orderId = order.Id, amount = 2700, bankPaymentId = "b-1" })["success"]);
                Assert.Equal(2, order.Payments.Count);
            }
        }

        [Fact]
        public void PayOrderSplitsAnOrderSoldAtTwoCashRegisters()
        {
            using (var run = Connected())
            {
                var order = OnTable(run, 2, "Espresso", "Wine");
                var paid = Request(run, "payOrder", new { orderId = order.Id, amount = 2150 });
                Assert.True((bool)paid["success"]);
                Assert.Equal(2150m, (decimal)paid["data"]["paidAmount"]);
                var parts = run.Restaurant.Orders.Where(x => x.Tables.Contains(order.Tables[0])).ToList();
                Assert.Equal(new[] { (OrderStatus.Closed, 150m, "Hall"), (OrderStatus.Closed, 2000m, "Bar") },
                    parts.Select(x => (x.Status, x.Payments.Single().Sum, (string)JObject.Parse(x.Payments.Single().AdditionalData.CustomData)["name"])));

                // The discount goes to the part that the payment leaves short.
                var discounted = OnTable(run, 1, "Espresso", "Wine");
                Assert.True((bool)Request(run, "payOrder", new { orderId = discounted.Id, amount = 2050, discount = 100 })["success"]);
                parts = run.Restaurant.Orders.Where(x => x.Tables.Contains(discounted.Tables[0])).ToList();
                Assert.Equal(new[] { (OrderStatus.Closed, 150m), (OrderStatus.Closed, 2000m) }, parts.Select(x => (x.Status, x.Payments.Sum(p => p.Sum))));
            }
        }

        [Fact]
        public void PayOrderRefusesWhatItCannotPay()
        {
            using (var run = Connected())
            {
                var order = OnTable(run, 1, "Margherita");
                Assert.Equal("SUM_MISMATCH", (string)Request(run, "payOrder", new { orderId = order.Id, amount = 2000 })["errorCode"]);

                var closed = OnTable(run, 1, "Espresso");
                PayInCash(run, closed);
                Assert.Equal("ORDER_ALREADY_CLOSED", (string)Request(run, "payOrder", new { orderId = closed.Id, amount = 150 })["errorCode"]);

                var deleted = OnTable(run, 1, "Espresso");
                run.Restaurant.DeleteOrder(deleted);
                Assert.Equal("ORDER_DELETED", (string)Request(run, "payOrder", new { orderId = deleted.Id, amount = 150 })["errorCode"]);

                // Another plug-in's payment, not yet processed, covers the order.
                run.Restaurant.AddExternalPaymentItem(3000, false, null, null, run.Restaurant.PaymentTypes.Single(x => x.Name == "Cash"), order, null, null);
                Assert.Equal("ORDER_HAS_ANOTHER_PAYMENTS", (string)Request(run, "payOrder", new { orderId = order.Id, amount = 3000 })["errorCode"]);

                run.Restaurant.PaymentTypes.RemoveAll(x => x.PaymentSystemKey == LorbebexDiscountPaymentProcessor.PAYMENT_SYSTEM_KEY);
                Assert.Equal("DISCOUNT_NOT_REGISTERED", (string)Request(run, "payOrder", new { orderId = order.Id, amount = 2900, discount = 100 })["errorCode"]);
                Assert.Equal(new[] { "Cash" }, order.Payments.Select(x => x.Type.Name));
            }
        }

        [Fact]
        public async Task CurrentOrderCommandsFollowThePayScreen()
        {
            using (var run = Connected())
            {
                LorbebexPaymentProcessor.OrderPayInfo = new Brarovo.Front.Api.SolbeTia.Models.OrderPaymentInformation();
                run.Restaurant.ShowScreen(null);
                Assert.Equal("{}", Request(run, "getCurrentOrder", new { })["data"]["order"].ToString(Formatting.None));
                Assert.Equal("ORDER_NOT_FOUND", (string)Request(run, "payCurrentOrder", new { amount = 150 })["errorCode"]);
                var order = OnTable(run, 1, "Espresso");
                run.Restaurant.ShowScreen(new OrderPayScreen { Order = order });
                Assert.Equal("NOT_WAIT_FOR_PAYMENT", (string)Request(run, "payCurrentOrder", new { amount = 150 })["errorCode"]);

                // What the LorbebexPayment processor sets while the cashier's payment waits.
                LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment = true;
                Assert.Equal(order.Id.ToString(), (string)Request(run, "getCurrentOrder", new { })["data"]["order"]["orderId"]);
                Assert.Equal("SUM_MISMATCH", (string)Request(run, "payCurrentOrder", new { amount = 100 })["errorCode"]);
                var pay = Task.Run(() => Request(run, "payCurrentOrder", new { amount = 150 }));
                Wait(() => LorbebexPaymentProcessor.OrderPayInfo.paid == 150);
                run.Restaurant.AddExternalPaymentItem(150, true, null, null, SolbeTia.PaymentType, order, null, null);
                run.Restaurant.PayOrder(order, true, null, null);
                LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment = false;
                var paid = await pay;
                Assert.True((bool)paid["success"]);
                Assert.Equal("Closed", (string)paid["data"]["status"]);

                LorbebexPaymentProcessor.OrderPayInfo.wait_for_payment = true;
                Assert.True((bool)Request(run, "cancelPayment", new { })["success"]);
                Assert.True(LorbebexPaymentProcessor.OrderPayInfo.cancel);
                LorbebexPaymentProcessor.OrderPayInfo = new Brarovo.Front.Api.SolbeTia.Models.OrderPaymentInformation();
            }
        }

        [Fact]
        public void OrderCacheFollowsTheOrdersAndTheCafeSession()
        {
            using (var run = Connected())
            {
                var table = run.Restaurant.Sections[0].Tables[0];
                var cache = (OrdersManager)run.Get("ordersManager");
                Guid[] Cached() => cache.GetAllOrdersForTable(table.Id).Select(x => x.Id).ToArray();
                var first = OnTable(run, 1, "Espresso");
                var second = OnTable(run, 1, "Wine");
                Wait(() => Cached().Length == 2);
                run.Restaurant.DeleteOrder(first);
                Wait(() => Cached().SequenceEqual(new[] { second.Id }));

                var manager = run.Restaurant.AuthenticateByPin("12344321");
                run.Restaurant.CloseCafeSession(manager);
                Assert.Empty(Cached());
                run.Restaurant.OpenCafeSession(manager);
                Assert.Equal(new[] { second.Id }, Cached());
                Assert.Equal(second.Id.ToString(), (string)Request(run, "getOrders", new { tableId = table.Id, status = new[] { "new" } })["data"]["orders"].Single()["orderId"]);
            }
        }
    }
}
