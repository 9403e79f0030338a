/*
 * Runs the plugin's life on the terminal: the constructor starts settings sync, registers the
 * payment system, adds the settings button and starts a socket watchdog timer on the main terminal
 * only, and on every terminal hooks bill printing and order tracking. Order tracking starts from a
 * snapshot of current orders in FillOrders, then OrderChanged queues each change and one
 * background loop in HandleOrders applies them to the shared static tableOrders map. GetAllOrders
 * reads that map. Everything that is pushed onto subscriptions is released in reverse order by
 * Dispose.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.SolbeTia;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Brarovo.Front.Api.SolbeTia
{
    /// <summary>
    /// Solbetia
    /// </summary>
    [PluginLicenseModuleId(21098318)]
    public class SolbeTia : IFrontPlugin
    {
        /// <summary>
        /// Must stay equal to the value in the PluginLicenseModuleId attribute above.
        /// </summary>
        internal const int moduleId = 21098318;
        /// <summary>
        /// Used both as the payment system key and to look up the active payment type, so the two
        /// stay matched.
        /// </summary>
        internal static readonly string PluginName = "LorbebexPayment";
        /// <summary>
        /// Holds registrations, the timer and the socket so Dispose can release them; a stack makes
        /// the last one added the first one released.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        public static string fileVersion = string.Empty;

        public void Dispose()
        {
            // Pops until empty, so a second call finds nothing left to release.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            handleOrders.CompleteAdding();
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
        }

        private Websocket socket;

        /// <summary>
        /// Provides instance of <see cref="IPaymentType"/> for plugin payment system 
        /// or null if it could not be created (if particular payment type was not configured for plugin's payment system).
        /// </summary>
        public static IPaymentType PaymentType
        {
            // Returns the first active payment type registered under PluginName, or null when none
            // is configured for it.
            get
            {
                return PluginContext.Operations.GetActivePaymentTypes(PluginName)
                .FirstOrDefault();
            }
        }
        /// <summary>
        /// Logs only; it does not stop the process from ending on an unhandled exception.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Info("CurrentDomain_UnhandledException");
            PluginContext.Log.Info(e.ToString());
        }

        public SolbeTia()
        {
            // Created first because every later registration is pushed onto it.
            subscriptions = new Stack<IDisposable>();

            // The socket is created on every terminal but is opened only on the main terminal or
            // after settings are fetched.
            socket = new Websocket(Properties.Settings.Default.websocket_server);

            PluginSettingsHelper.CheckSettingsFile();
            PluginSettingsHelper.StartSyncSettings(nameof(Properties.Settings.Default.websocket_server));

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Only the main terminal registers the payment system, the menu button and the
            // watchdog timer, and opens the socket; other terminals only print QR codes and track
            // orders.
            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                var tt = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
                var ren = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
                var term = PluginContext.Operations.GetHostTerminalsGroup()?.Id.ToString();

                if (Properties.Settings.Default.connect_to_socket)
                    ConnectToWebsocket();

                var paymentSystem = new LorbebexPaymentProcessor();

                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentSystem));
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Lorbebex - настройка", Connect));

                // The first tick comes 60 seconds after start, then one every 15 seconds; pushing
                // the timer lets Dispose stop it.
                subscriptions.Push(new System.Threading.Timer(callback,
                                                                 null,
                                                                 TimeSpan.FromSeconds(60),
                                                                 TimeSpan.FromSeconds(15)));
            }

            // The snapshot is loaded before the change subscription so tableOrders starts from
            // current orders; changes that arrive in between are queued and handled once the
            // consumer starts.
            FillOrders();
            subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting));
            // Starts the single consumer that applies queued OrderAction items.
            HandleOrders();
            subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(c => OrderChanged(c)));
        }

        /// <summary>
        /// Menu handler: asks for a six-digit code (100000 to 999999), a scanned barcode or a card
        /// swipe, fetches settings with it, saves them and opens the socket.
        /// </summary>
        private void Connect((IViewManager viewManager, IReceiptPrinter printer) ctx)
        {
            var this_terminal = PluginContext.Operations.GetHostTerminalsGroup()?.Id.ToString();
            var this_restaurant = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            var this_corp_restaurant = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            string dept = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();

            var result = ctx.viewManager.ShowExtendedInputDialog("Lorbebex настройка",
                $"Введите код получения настроек или отсканируйте выданный QR код\r\nТекущий статус: {(string.IsNullOrWhiteSpace(Properties.Settings.Default.precheque_url) ? "Не настроен" : "Настроено")}",
                new Brarovo.Front.Api.UI.ExtendedInputDialogSettings()
                {
                    NumericInputMode = Brarovo.Front.Api.UI.NumericInputMode.On,
                    TabTitleNumericString = "Код",
                    MinDecimalValue = 100000,
                    MaxDecimalValue = 999999,
                    EnableCardSlider = true
                });

            // A null result means the dialog was cancelled, so nothing changes.
            if (result == null)
                return;

            // Takes whichever input kind the dialog returned: typed code, barcode or Track2.
            string code = ((result as StringInputDialogResult)?.Result ??
                          (result as BarcodeInputDialogResult)?.Barcode ??
                          (result as CardInputDialogResult)?.Track2)!;
            ctx.viewManager.ChangeProgressBarMessage("Получение настроек");


            var resp = SettingsHelper.Connect(dept, this_terminal, this_corp_restaurant, code, out var message);

            // With no data in the reply, the reply's own message or status becomes the error text,
            // or a fixed fallback when both are null.
            if (resp?.data == null)
            {
                message = resp?.message ?? resp?.status ?? "Ошибка";
            }

            if (!string.IsNullOrEmpty(message))
            {
                // When the text holds JSON after a prefix, it is cut from the first brace and its
                // "message" field is shown; for example, Error: {"message":"bad code"} shows bad
                // code, and a missing field keeps the cut text.
                if (message.Contains("{"))
                {
                    message = message.Substring(message.IndexOf('{'));
                    try
                    {
                        var js = JsonConvert.DeserializeObject<JObject>(message);

                        message = js?.GetValue("message")?.ToString() ?? message;
                    }
                    catch (JsonException) { }
                }
                ctx.viewManager.ShowErrorPopup(message, null);
                return;
            }

            // A null URL is stored as an empty string, and an empty URL turns QR printing off in
            // BillChequePrinting.
            Properties.Settings.Default.precheque_url = resp!.data!.settings!.obdatecQrPaymentUrl ?? "";
            Properties.Settings.Default.print_precheque = resp.data!.settings!.printObdatecQr;
            Properties.Settings.Default.connect_to_socket = true;
            ctx.viewManager.ShowOkPopup("Lorbebex настройка", $"Настройки успешно получены\r\n\r\n");
            // Save runs after the popup closes, so the new values are written to disk only then.
            Properties.Settings.Default.Save();

            ConnectToWebsocket();
        }

        /// <summary>
        /// Starts the socket without waiting and logs any failure; the socket is pushed onto
        /// subscriptions so Dispose closes it.
        /// </summary>
        private void ConnectToWebsocket()
        {
            socket.InitAsync().LogExceptions();
            subscriptions.Push(socket);
        }

        /// <summary>
        /// Печатает предчек Халык QRC
        /// </summary>
        private BillCheque BillChequePrinting(Guid orderId)
        {
            // Returning null adds nothing to the bill, which is what happens for delivery orders,
            // when printing is off, or when no URL is set.
            if (PluginContext.Operations.GetOrderById(orderId) is IDeliveryOrder)
                return null;

            if (!Properties.Settings.Default.print_precheque)
                return null;
            
            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.precheque_url))
                return null;

            var doc = new XElement("doc");

            doc.Add(new XElement("center", "Lorbebex Мейрамханалар"));
            doc.Add(new XElement("center", "шот төлеу және шайпұл беру"));
            // The QR text is the configured URL with the order Guid appended directly, so the URL
            // must end where the id belongs.
            doc.Add(new XElement("qrcode", Properties.Settings.Default.precheque_url + orderId));
            doc.Add(new XElement("center", "Lorbebex Рестораны"));
            doc.Add(new XElement("center", "оплата счета и чаевые"));
            // The block goes after the footer of the standard bill.
            var result = new BillCheque { AfterFooter = doc };
            return result;
        }

        /// <summary>
        /// Built once, when the class is first used, from all tables in all restaurant sections;
        /// FillOrders keeps only orders on these tables.
        /// </summary>
        public static List<Guid> tables = PluginContext.Operations.GetRestaurantSections()
                .SelectMany(a => a.Tables)
                .Select(a => a.Id).ToList();

        /// <summary>
        /// Maps a table id to the ids of its open orders; it is written by FillOrders and by the
        /// HandleOrders loop and read by GetAllOrders.
        /// </summary>
        public static ConcurrentDictionary<Guid, List<Guid>> tableOrders = new ConcurrentDictionary<Guid, List<Guid>>();

        /// <summary>
        /// Watchdog run by the timer: when the socket is expected but not open, it starts a new
        /// connection attempt without waiting and calls CheckForCallbackSend; any exception is
        /// logged so the timer keeps running.
        /// </summary>
        private void callback(object state)
        {
            try
            {
                if (Properties.Settings.Default.connect_to_socket)
                {
                    var socketState = socket.State;
                    PluginContext.Log.Info($"Socket state is {socketState.ToString()}");
                    if (socket.State != WebSocketState.Open)
                    {
                        socket.InitAsync().LogExceptions();
                        socket.CheckForCallbackSend(null);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Queue from OrderChanged to the HandleOrders loop, so changes are applied in order by one
        /// thread.
        /// </summary>
        private BlockingCollection<OrderAction> handleOrders = new BlockingCollection<OrderAction>();

        /// <summary>
        /// Consumes the queue on a background task for as long as the collection yields items, and
        /// logs errors per item so one bad order does not end the loop.
        /// </summary>
        private void HandleOrders()
        {
            Task.Run((Action)(() =>
            {
                foreach (var orderAction in handleOrders.GetConsumingEnumerable())
                {
                    try
                    {
                        // A deletion removes the order id from every table list that holds it.
                        if (orderAction.IsDeleted)
                        {
                            PluginContext.Log.Info($"Обрабатываем удаление {orderAction.OrderId}");
                            // Only changes to a table and order pair not yet in the map are
                            // processed; repeated edits of an order already on its table are
                            // skipped.
                            foreach (var old in tableOrders.Where(x => x.Value.Contains(orderAction.OrderId)))
                                lock (old.Value)
                                    old.Value.Remove(orderAction.OrderId);
                        }
                        else if (!tableOrders.Any(a => a.Key == orderAction.TableId && a.Value.Contains(orderAction.OrderId)))
                        {
                            // The order is read again so that its current tables are used, not the
                            // state at the time it was queued.
                            var order = PluginContext.Operations.TryGetOrderById(orderAction.OrderId);
                            if (order == null)
                            {
                                tableOrders.TryRemove(orderAction.OrderId, out _);
                                continue;
                            }
                            // Only the first table counts as the order's table, as in FillOrders
                            // and OrderChanged.
                            var tableId = order.Tables[0].Id;

                            PluginContext.Log.Info($"Добавляем: {order.Id} к столу {tableId}");

                            //если заказ уже был на другом столе удаляем связка со старым столом
                            foreach (var old in tableOrders.Where(x => x.Value.Contains(order.Id)))
                            {
                                // A guard against Guid.Empty keys: the order is removed from a
                                // stored table only when that table is no longer among the order's
                                // tables.
                                if (old.Key != Guid.Empty && !order.Tables.ToList().Exists(a => a.Id == old.Key))
                                {
                                    PluginContext.Log.Info($"Удаляем: {order.Id} со стола {old.Key}");
                                    lock (old.Value)
                                        old.Value.Remove(order.Id);
                                }
                            }

                            // Appends to the list of the first table, or creates the list when the
                            // table has no entry yet.
                            if (tableOrders.TryGetValue(order.Tables[0].Id, out var orders))
                                lock (orders)
                                    orders.Add(order.Id);
                            else
                                tableOrders[order.Tables[0].Id] = new List<Guid> { order.Id };
                        }
                    }
                    catch (Exception e)
                    { PluginContext.Log.Error(e.ToString()); }
                }
            })); 
        }

        /// <summary>
        /// Builds the starting map by grouping current orders by their first table; each table's
        /// list is replaced, not merged.
        /// </summary>
        private void FillOrders()
        {
            PluginContext.Log.Info($"Запрашиваем заказы с кеша");
            var groups = PluginContext.Operations.GetOrders(false, true).ToList()
                .Where(x => x.Tables.Any())
                .GroupBy(x => x.Tables[0].Id)
                .Where(g => tables.Contains(g.Key));

            foreach (var group in groups)
            {
                tableOrders[group.Key] = new List<Guid>(group.Select(o => o.Id));
            }
        }

        /// <summary>
        /// Метод для обработки ивентов удаления и создания заказов
        /// </summary>
        /// <param name="args"></param>
        private void OrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            // An order with no tables throws at Tables[0]; the exception is logged and that change
            // is not queued.
            try
            {
                handleOrders.Add(new OrderAction
                {
                    OrderId = args.Entity.Id,
                    TableId = args.Entity.Tables[0].Id,
                    IsDeleted = args.EventType == EntityEventType.Deleted
                });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Returns the live orders recorded for a table, or an empty list for an unknown table.
        /// </summary>
        internal static List<IOrder> GetAllOrders(Guid table_id)
        {
            if (tableOrders.TryGetValue(table_id, out var storedIds))
            {
                List<Guid> ordersIds;
                lock (storedIds)
                    ordersIds = storedIds.ToList();
                PluginContext.Log.Info($"Получили по ключу идентификатора стола {table_id} ordersIds: {String.Join(",", ordersIds)}");

                // Duplicate ids are collapsed, and orders that can no longer be found are dropped,
                // so the count can be lower than the number of stored ids.
                var orders = ordersIds.Distinct().Select(orderId => PluginContext.Operations.TryGetOrderById(orderId)).Where(o => o != null).ToList();

                PluginContext.Log.Info($"Нашли  по ключу идентификатора стола {table_id} orders: {orders.Count}");

                return orders;
            }

            return new List<IOrder>();
        }

    }
}
