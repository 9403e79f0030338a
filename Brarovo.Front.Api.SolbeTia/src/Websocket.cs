/*
 * Connects the plugin to a remote WebSocket service, receives JSON commands from it and answers
 * each one with a ConnnectRequest reply built from point-of-sale order, table and payment data.
 * InitAsync opens the socket and starts ReveiveNativeTaskAsync. That loop joins text frames into
 * whole messages and awaits HandleMessageAsync for each one, so commands are handled one after
 * another. HandleMessageAsync either passes a message to a GetSettings call waiting for that id,
 * or dispatches on pluginMethod and sends the serialized reply from its finally block.
 * beginPayment and payOrder share the static semaphors and sessions maps: BlockOrder keeps an
 * operation service open for an order until UnblockOrder releases it or the timeout ends, and
 * payOrder uses that service when one is held.
 */
using Brarovo.Front.Api.SolbeTia.LogSender;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Light;
using Brarovo.Front.Api.Data.Menu;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SolbeTia.models;
using Brarovo.Front.Api.SolbeTia.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Brarovo.Front.Api.SolbeTia.SolbeTia;

namespace Brarovo.Front.Api.SolbeTia
{
    /// <summary>
    /// Each instance owns one ClientWebSocket and one CancellationTokenSource, and both are used by
    /// every connect, receive and send below. The order-hold maps and connection identifiers are
    /// static, so they are shared by all instances.
    /// </summary>
    public class Websocket : IDisposable
    {
        public static Dictionary<Guid, ConnnectRequest> hash = new Dictionary<Guid, ConnnectRequest>();
        /// <summary>
        /// Holds one Semaphore per order currently held by BlockOrder, keyed by order id. Each one
        /// is created with count 0 and maximum 1, so the holding callback waits until a single
        /// Release or its timeout. Every read and write of this map in this class happens under
        /// _sessionsLock.
        /// </summary>
        public static Dictionary<Guid, Semaphore> semaphors = new Dictionary<Guid, Semaphore>();
        /// <summary>
        /// Holds the operation service passed to each hold's callback, keyed by order id. payOrder
        /// prefers this service over PluginContext.Operations, so its edits run inside the hold. An
        /// entry exists only from the moment the callback registers until the hold is released or
        /// times out.
        /// </summary>
        public static Dictionary<Guid, IOperationService> sessions = new Dictionary<Guid, IOperationService>();
        /// <summary>
        /// Guards both semaphors and sessions. A C# lock can be re-entered by the thread that
        /// already holds it, which is what lets BlockOrder call UnblockOrder while already inside
        /// this lock.
        /// </summary>
        private static readonly object _sessionsLock = new object();

        private string _callbackUrl;
        private string _lastSentData;
        private DateTime _lastSendTime;
        private Timer _retryTimer;
        private bool _isWebSocketConnected;
        /// <summary>
        /// Guards _lastSentData and _lastSendTime, which HandleMessageAsync updates before each
        /// reply is sent.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Its token is passed to ConnectAsync, ReceiveAsync and every SendAsync. Cancelling it in
        /// Dispose makes the receive loop leave through its OperationCanceledException branch.
        /// </summary>
        CancellationTokenSource source = new CancellationTokenSource();

        /// <summary>
        /// Replies to requests sent by GetSettings, keyed by request id. HandleMessageAsync stores
        /// them here and GetSettings polls for them. This dictionary object is also the lock for
        /// _pendingRequests.
        /// </summary>
        Dictionary<Guid, Request> data = new Dictionary<Guid, Request>();
        /// <summary>
        /// Ids of outgoing requests that are still waiting for a reply. An incoming message whose
        /// id is in this set is taken as that reply, not as a new command.
        /// </summary>
        private readonly HashSet<Guid> _pendingRequests = new HashSet<Guid>();
        /// <summary>
        /// InitAsync fills these from the host restaurant and terminal group. They are then used in
        /// the connection URL, in error descriptions and in GetSettings requests. Being static, the
        /// values from the latest InitAsync of any instance apply to all.
        /// </summary>
        public static string organization_id, crmId, terminal_id, license_id;

        private ClientWebSocket ws_native;
        public string server;

        /// <summary>
        /// Only stores the server string and writes a log line. No connection is made until
        /// InitAsync, which replaces server with the configured address.
        /// </summary>
        public Websocket(string server)
        {
            PluginContext.Log.Info("Start socket");
            this.server = server;
        }

        private Uri uri;
        /// <summary>
        /// Returns false only when ConnectAsync or setup throws a WebSocketException, and in that
        /// case the receive loop is not started. Any other exception shows an error to the operator
        /// but falls through, so the receive loop is still started and the method returns true.
        /// </summary>
        internal async Task<bool> InitAsync()
        {
            PluginContext.Log.Info("Init start");
            try
            {
                ws_native = new ClientWebSocket();
                // Sets 64 KB receive and send buffers, the same size as the buffer that
                // ReveiveNativeTaskAsync allocates for each frame.
                ws_native.Options.SetBuffer(65536, 65536);
                // Makes the client send a keep-alive ping every 10 seconds while the connection is
                // idle.
                ws_native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);

                // The null-conditional operator leaves organization_id null when there is no host
                // restaurant. A null is inserted as empty text in the URL below.
                // GetHostTerminalsGroup has no such guard, so a null there throws and reaches the
                // general catch.
                organization_id = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
                crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
                terminal_id = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
                // The address comes from the application settings, not from the constructor
                // argument, which is overwritten here.
                server = Settings.Default.websocket_server;
                // Puts the organization, terminal, CRM id and the plugin fileVersion (imported
                // statically from SolbeTia) into the query string, so the server can tell which
                // terminal has connected.
                uri = new Uri($"{server}?organizationId={organization_id}&terminalId={terminal_id}&crmId={crmId}&version={fileVersion}");

                PluginContext.Log.Info(uri.ToString());

                // Uses source.Token, so Dispose can cancel a connect that is still in progress.
                await ws_native.ConnectAsync(uri, source.Token);
                _isWebSocketConnected = true;

                PluginContext.Log.Info("Connected");
                PluginContext.Operations.AddNotificationMessage("SolbeTia: Соединение установлено", "SolbeTia");
                PluginContext.Log.Info("State: " + ws_native.State.ToString());
            }
            catch (WebSocketException ex)
            {
                // A WebSocketException leaves the method at once with false, so no receive loop
                // runs on the socket that failed.
                PluginContext.Log.Error(ex.ToString());
                _isWebSocketConnected = false;
                CheckForCallbackSend(null);
                return false;
            }
            catch (Exception ex)
            {
                // Other failures only put an error message on the operator's screen. Execution
                // then continues below, where the receive loop sees a socket that is not Open and
                // ends.
                PluginContext.Log.Error(ex.ToString());
                PluginContext.Operations.AddErrorMessage("SolbeTia: Соединение не установлено. Обратитесь к администратору", "SolbeTia");
            }

            try
            {
                // Starts the receive loop without awaiting it, and hands the task to
                // LogExceptions. This try only catches exceptions thrown before the loop reaches
                // its first await.
                ReveiveNativeTaskAsync(source.Token).LogExceptions();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }

            return true;
        }

        /// <summary>
        /// Runs until the socket is no longer Open, a Close frame arrives, the token is cancelled
        /// or an error occurs. In each case it breaks out and does not reconnect by itself. Text
        /// frames are joined into one message and passed to HandleMessageAsync only when
        /// EndOfMessage is set.
        /// </summary>
        public async Task ReveiveNativeTaskAsync(CancellationToken token)
        {
            PluginContext.Log.Info("Start ReveiveNativeTaskAsync");
            // Collects decoded text across frames. It is cleared only after a complete message has
            // been handled.
            var text = "";
            // A single decoder is kept for the whole loop, so a multi-byte UTF-8 character split
            // across two frames is joined correctly. Passing EndOfMessage as the flush flag
            // empties the decoder's state at the end of each message.
            var decoder = Encoding.UTF8.GetDecoder();

            while (true)
            {
                try
                {
                    // Turns a cancelled token into the OperationCanceledException branch below,
                    // which ends the loop quietly.
                    token.ThrowIfCancellationRequested();
                    PluginContext.Log.Info("Socket state: " + ws_native.State.ToString());

                    // The continue still runs the finally block and its one-second pause, so a
                    // socket that is still connecting is checked once per second.
                    if (ws_native.State == WebSocketState.Connecting)
                    {
                        continue;
                    }

                    // A fresh 64 KB buffer is used on every pass. A longer message arrives over
                    // several passes with EndOfMessage false.
                    var buffer = new ArraySegment<byte>(new byte[65536]);

                    // Any state other than Open, such as CloseReceived, Closed or Aborted,
                    // disposes the socket and ends the loop.
                    if (ws_native.State != WebSocketState.Open)
                    {
                        ws_native.Dispose();
                        PluginContext.Log.Info("Reconnect");
                        break;
                    }

                    if (ws_native.State == WebSocketState.Open)
                    {
                        // Waits for the next frame. Cancelling the token here raises
                        // OperationCanceledException, which is handled below.
                        var result = await ws_native.ReceiveAsync(buffer, token);
                        PluginContext.Log.Info("Result type: " + result.MessageType.ToString());

                        // A Close frame from the server disposes the socket and ends the loop
                        // without sending a close reply.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            ws_native.Dispose();
                            PluginContext.Log.Info("Reconnect");
                            break;
                        }

                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            // Only the first result.Count bytes of the buffer belong to this
                            // frame. The rest of the buffer is unused space.
                            var bytes = buffer.Take(result.Count).ToArray();
                            // Example: if a two-byte character is split and the frame ends after
                            // its first byte, GetCharCount with flush false counts no character
                            // for that byte. The decoder keeps the byte and finishes the character
                            // when the next frame arrives.
                            var chars = new char[decoder.GetCharCount(bytes, 0, bytes.Length, result.EndOfMessage)];
                            decoder.GetChars(bytes, 0, bytes.Length, chars, 0, result.EndOfMessage);
                            text += new string(chars);

                            PluginContext.Log.Info("Receive: (" + result.EndOfMessage.ToString() + "): " + text);

                            // The handler is awaited, so no further receive is started until it
                            // returns. A long payOrder, or a beginPayment that is still polling,
                            // holds up all incoming messages until it finishes.
                            if (result.EndOfMessage)
                            {
                                await HandleMessageAsync(text);
                                text = "";
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    PluginContext.Log.Info("Task canceled");
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error ends the loop, just as a closed socket does. Only the
                    // exception message is logged, not the stack trace.
                    PluginContext.Log.Error("ReveiveNativeTaskAsync error: " + ex.Message);
                    PluginContext.Log.Info("Reconnect");
                    CheckForCallbackSend(null);
                    break;
                }
                finally
                {
                    // Runs after every pass, including one that has just received a frame, so at
                    // least one second passes between two receives. The pause blocks the thread
                    // instead of awaiting.
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// The outer try catches failures that happen before a reply exists, such as JSON that
        /// cannot be parsed or a request that is null, and logs them without replying. Once the
        /// response object is built, the inner finally serializes it and sends it whatever the
        /// switch did.
        /// </summary>
        public async Task HandleMessageAsync(string text)
        {
            try
            {
                PluginContext.Log.Info("Handle message: " + text);

                // The message must deserialize into a Request. If text is not valid JSON, this
                // throws to the outer catch and no reply is sent.
                Request request = JsonConvert.DeserializeObject<Request>(text);

                lock (data)
                {
                    // HashSet.Remove returns true only for an id that is still pending, so each
                    // reply is taken once. The return comes before the inner try, so no response
                    // is sent back for a reply.
                    if (_pendingRequests.Remove(request.id))
                    {
                        data[request.id] = request;
                        return;
                    }
                }

                // Copies the request id and routing fields into the reply, so the server can match
                // the answer to its request. The switch then fills success, errorCode, description
                // and data.
                var response = new ConnnectRequest() { id = request.id, pluginMethod = request.pluginMethod, pluginModuleId = request.pluginModuleId, organizationId = request.organizationId, crmId = request.crmId, terminalId = request.terminalId, pluginName = request.pluginName };

                try
                {
                    // Method names are matched exactly, including case. An unknown method matches
                    // no case and still gets a reply that has only the copied fields.
                    switch (request.pluginMethod)
                    {
                        case "GET_LOG":
                            // Log delivery is done by LogSenderProvider. The reply only confirms
                            // that the request was handled, with an empty data object.
                            await LogSenderProvider.SendLogFilesByRequest(request);
                            response.success = true;
                            response.data = new { };
                            break;

                        case "GET_LOG_TEXT":
                            await LogSenderProvider.SendLogTextByRequest(request);
                            response.success = true;
                            response.data = new { };
                            break;
                        #region getOrderInfo
                        case "getOrderInfo":

                            PluginContext.Log.Info("Try to parse request data");

                            // GetValue returns null when the field is missing, so a missing
                            // orderId fails the check below as INVALID_INPUT. If request.data
                            // itself is null, this line throws to the catches at the end of the
                            // switch.
                            var orderId = request.data.GetValue("orderId")?.ToString();

                            PluginContext.Log.Info("Checking values");

                            Guid order_id = Guid.Empty;

                            if (string.IsNullOrEmpty(orderId) || !Guid.TryParse(orderId, out order_id))
                            {
                                response.success = false;
                                response.errorCode = "INVALID_INPUT";
                                response.description = $"crmId: {crmId} Некорректный формат orderId={orderId}. Должен быть Guid";
                                break;
                            }
                            else if (order_id != Guid.Empty)
                            {
                                PluginContext.Log.Info("Get order by id");

                                // TryGetOrderById returns null for an unknown id, which leads to
                                // ORDER_NOT_FOUND. After that check, the full order is read again
                                // with GetOrderById for the conversion.
                                IOrder order = PluginContext.Operations.TryGetOrderById(order_id);

                                PluginContext.Log.Info("Get order by id done");

                                if (order == null)
                                {
                                    response.success = false;
                                    response.errorCode = "ORDER_NOT_FOUND";
                                    response.description = $"crmId: {crmId} The order with ID={order_id} does not exist.";
                                    break;
                                }
                            }

                            response.success = true;
                            response.description = $"Успешно";
                            // The converted order is wrapped as data.data, with all items included
                            // and no point of sale.
                            response.data = new { data = ConvertToOrder(PluginContext.Operations.GetOrderById(order_id), pos: null, include_items: true) };
                            break;
                        #endregion

                        #region getOrders
                        case "getOrders":

                            PluginContext.Log.Info("Try to parse request data");

                            var tableId = request.data.GetValue("tableId")?.ToString();
                            // Only the text true, in any case, turns on includeItems. A missing
                            // field or any other value means false.
                            var includeItems = request.data.GetValue("includeItems")?.ToString().ToLower() == "true";

                            PluginContext.Log.Info("Checking values");

                            Guid tableGUID = Guid.Empty;

                            // An empty or missing tableId is allowed and leaves tableGUID at
                            // Guid.Empty. Only text that is present and not a valid Guid is
                            // rejected.
                            if (!string.IsNullOrEmpty(tableId) && !Guid.TryParse(tableId, out tableGUID))
                            {
                                response.success = false;
                                response.errorCode = "INVALID_INPUT";
                                response.description = $"crmId: {crmId} Некорректный формат tableId=" + tableId + ". Должен быть Guid";
                                break;
                            }
                            else if (tableGUID != Guid.Empty && !tables.Contains(tableGUID))
                            {
                                // A non-empty table id must be in the tables collection imported
                                // from SolbeTia. Otherwise the request fails with TABLE_NOT_FOUND.
                                response.success = false;
                                response.errorCode = "TABLE_NOT_FOUND";
                                response.description = $"crmId: {crmId} The table with ID={tableGUID} does not exist.";
                                break;
                            }

                            PluginContext.Log.Info("Get orders by table_id");

                            // When no table was given, GetAllOrders receives Guid.Empty. The full
                            // result is logged, with reference loops ignored so the serializer
                            // does not throw on circular links.
                            var ordersall = GetAllOrders(tableGUID);

                            PluginContext.Log.Info(JsonConvert.SerializeObject(ordersall, new JsonSerializerSettings
                            {
                                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                            }));

                            // Closed orders are left out of the reply. Orders with any other
                            // status, including Deleted, remain.
                            var orders = ordersall.Where(x => x.Status != OrderStatus.Closed).ToList();

                            PluginContext.Log.Info("Get orders by table_id done");

                            response.success = true;
                            response.description = $"Успешно";
                            // Select is lazy, so ConvertToOrder runs only when the finally block
                            // serializes the response.
                            response.data = new { data = orders.Select(x => ConvertToOrder(x, pos: null, includeItems)) };
                            break;
                        #endregion

                        #region Payment_Start
                        case "payOrder":

                            // This runs outside the payOrder try, so malformed data throws
                            // straight to the catches at the end of the switch. In that case the
                            // finally that calls UnblockOrder is not reached.
                            var paymentRequest = request.data.ToObject<PaymentRequest>();

                            IOperationService operations = PluginContext.Operations;

                            // If beginPayment is holding this order, its session's operation
                            // service is used for the edits below. Otherwise the shared
                            // PluginContext.Operations is used.
                            lock (_sessionsLock)
                            {
                                if (sessions.ContainsKey(paymentRequest.orderId))
                                {
                                    operations = sessions[paymentRequest.orderId];
                                }
                            }

                            try
                            {
                                var id = paymentRequest.orderId;

                                // PaymentType comes from SolbeTia. A null value means the plugin's
                                // payment type is not configured, and the request is answered with
                                // INTERNAL_ERROR.
                                var payment_type = PaymentType;

                                if (payment_type == null)
                                {
                                    response.success = false;
                                    response.description = $"crmId: {crmId} Incorrect plugin settings";
                                    response.errorCode = "INTERNAL_ERROR";
                                    // A break inside the try still runs the finally block, so the
                                    // order is unblocked on this path and on every other early
                                    // exit.
                                    break;
                                }

                                #region PayOrder
                                // Reads are always done through PluginContext.Operations, while
                                // the changes below go through operations.
                                var order = PluginContext.Operations.GetOrderById(id);
                                if (order.Status == OrderStatus.Deleted)
                                {
                                    response.success = false;
                                    response.description = $"crmId: {crmId} Order deleted";
                                    response.errorCode = "ORDER_DELETED";
                                    break;
                                }

                                // Makes repeated requests safe. A closed order that already has a
                                // payment of the plugin's type whose stored PaymentData id equals
                                // this request id counts as success and returns the order. Any
                                // other closed order is answered with CLOSED.
                                if (order.Status == OrderStatus.Closed)
                                {
                                    if (order.Payments.FirstOrDefault(x => x.Type.Id == payment_type.Id &&
                                        JsonConvert.DeserializeObject<PaymentData>(((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData).id == request.id) != null)
                                    {
                                        response.success = true;
                                        response.data = new
                                        {
                                            data = new List<Order>()
                                            {
                                                ConvertToOrder(order, pos: null, include_items: true)
                                            },
                                            crmId = crmId
                                        };
                                    }
                                    else
                                    {
                                        response.success = false;
                                        response.description = $"crmId: {crmId} Order already closed";
                                        response.errorCode = "CLOSED";
                                    }
                                    break;
                                }

                                // Amounts within one unit of the unpaid balance are snapped to it.
                                // For example, a balance of 1000.00 and a request of 999.50
                                // becomes 1000.00, but a request of 998.90 differs by 1.10 and
                                // stays unchanged.
                                if (Math.Abs(paymentRequest.amount - (order.ResultSum - order.ProcessedPaymentsSum)) < 1)
                                {
                                    paymentRequest.amount = (order.ResultSum - order.ProcessedPaymentsSum);
                                }

                                // After snapping, the amount must equal ResultSum minus
                                // ProcessedPaymentsSum exactly. Otherwise the request fails with
                                // SUM_MISMATCH.
                                if (paymentRequest.amount != (order.ResultSum - order.ProcessedPaymentsSum))
                                {
                                    response.success = false;
                                    response.description = $"crmId: {crmId} Sum {paymentRequest.amount} does not match order total {order.ResultSum - order.ProcessedPaymentsSum}";
                                    response.errorCode = "SUM_MISMATCH";
                                    break;
                                }

                                // Orders that are not yet in Bill status are billed first. Cooking
                                // items without a PrintTime are sent to print, and then the order
                                // is billed.
                                if (order.Status != OrderStatus.Bill)
                                {
                                    // Печать и закрытие
                                    var cookingItems = order.Items.Where(x => !x.PrintTime.HasValue && x is IOrderCookingItem).Select(x => x as IOrderCookingItem).ToList();
                                    // Printing is skipped when every cooking item has already been
                                    // printed.
                                    if (cookingItems.Count > 0)
                                    {
                                        // Uses the PIN-based credentials from GetCredentials,
                                        // because no user is passed.
                                        operations.PrintOrderItems(order, cookingItems, Websocket.GetCredentials());
                                    }

                                    // The order is read again after printing, so BillOrder works
                                    // on the current state.
                                    order = PluginContext.Operations.GetOrderById(order.Id);

                                    // Bills the order with a 60-second timeout. The order is then
                                    // read again, so the payment steps below see Bill status and
                                    // the current sums.
                                    operations.BillOrder(order, timeoutSeconds: 60, credentials: GetCredentials());

                                    order = PluginContext.Operations.GetOrderById(order.Id);
                                }

                                // Placeholder data. When the amount is not greater than zero, no
                                // payment is added and the reply carries this empty object.
                                response.data = new object();

                                // The amount now equals the unpaid balance, so it is zero only
                                // when everything has already been processed.
                                if (paymentRequest?.amount > decimal.Zero)
                                {
                                    #region AddPaymentItem
                                    // Asks the host whether the order must be split across cash
                                    // registers. The check result also supplies the point of sale
                                    // whose name is stored with each payment.
                                    var checkpos = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);

                                    if (checkpos.CheckSplitRequiredResult == CheckSplitRequiredResult.SwitchToMultiPOS)
                                    {
                                        PluginContext.Log.Info("CheckSplitRequired");

                                        // The split returns the parts of the order, and each part
                                        // is paid separately in the loop below.
                                        var splitted = operations.SplitOrderBetweenCashRegisters(PluginContext.Operations.GetOrderById(id), GetCredentials());

                                        var order_pos = new List<Order>();
                                        // Keeps the requested total for the reply, because
                                        // paymentRequest.amount is reduced as each part is paid.
                                        var paidAmount = paymentRequest.amount;

                                        for (int i = 0; i < splitted.Count; i++)
                                        {
                                            var o = splitted[i];
                                            // The split check is run again for each part, so
                                            // checkpos.PointOfSale names the cash register for
                                            // that part.
                                            checkpos = PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(o.Id));

                                            // Example: a request of 1500 and two parts of 1000 and
                                            // 500 with no payments gives 1000 for the first part,
                                            // leaving 500, then 500 for the second part, leaving
                                            // 0.
                                            var sum = Math.Min(paymentRequest.amount, o.ResultSum - o.Payments.Sum(a => a.Sum));

                                            PluginContext.Log.Info("AddExternalPaymentItem " + sum);

                                            // A part with nothing left to pay gets no payment
                                            // item, but it is still converted and checked below.
                                            if (sum == 0)
                                            {
                                                PluginContext.Log.Info("Sum is 0, continue");
                                            }
                                            else
                                            {
                                                // The CustomData records the response id, which
                                                // equals the request id, and the POS name. The
                                                // checks against request.id elsewhere in payOrder
                                                // match on this id.
                                                operations.AddPaymentItem(sum, additionalData: new ExternalPaymentItemAdditionalData() { CustomData = JsonConvert.SerializeObject(new PaymentData() { id = response.id, name = checkpos?.PointOfSale?.Name }) }, payment_type, PluginContext.Operations.GetOrderById(o.Id), GetCredentials(), guest: null);
                                            }

                                            paymentRequest.amount -= sum;
                                            var orderwithpayment = PluginContext.Operations.GetOrderById(o.Id);
                                            // Each part is converted with its own point of sale,
                                            // so its items are listed for that register.
                                            order_pos.Add(ConvertToOrder(PluginContext.Operations.GetOrderById(o.Id), pos: checkpos.PointOfSale, include_items: true));

                                            // A part is closed with PayOrder only when its
                                            // payments cover its ResultSum. Otherwise it is left
                                            // open and the reason is logged.
                                            if (orderwithpayment.Payments.Sum(a => a.Sum) >= orderwithpayment.ResultSum)
                                            {
                                                PluginContext.Log.Info("PayOrder");
                                                try
                                                {
                                                    // Pays this part with a separate pre-cheque, using
                                                    // the held session's operation service if one
                                                    // exists.
                                                    operations.PayOrder(orderwithpayment, separatePrecheque: true, credentials: GetCredentials(), chequeAdditionalInfo: null);
                                                }
                                                catch (EntityAlreadyInUseException)
                                                {
                                                    // A locked part sets the ORDER_BLOCKED fields and
                                                    // shows an operator message, and the loop then moves
                                                    // on to the next part.
                                                    PluginContext.Log.Error("Заказ заблокирован");
                                                    response.success = false;
                                                    response.description = $"crmId: {crmId} Заказ заблокирован";
                                                    response.errorCode = "ORDER_BLOCKED";
                                                    PluginContext.Operations.AddErrorMessage("Lorbebex - заказ заблокирован. Необходимо выйти из заказа.", "Lorbebex");
                                                }
                                                catch (PaymentActionFailedException pex)
                                                {
                                                    // Thrown again as a plain Exception with the same
                                                    // message, so the payOrder catch below handles it as
                                                    // a general failure.
                                                    PluginContext.Log.Info(pex.ToString());
                                                    PluginContext.Log.Info(pex.Details);
                                                    throw new Exception(pex.Message);
                                                }
                                                catch (Exception ex)
                                                {
                                                    PluginContext.Log.Error(ex.ToString());
                                                    var ordr = PluginContext.Operations.GetOrderById(o.Id);

                                                    // If the plugin's payment on the part is already
                                                    // processed externally, the original exception is
                                                    // thrown again. Otherwise only its message is
                                                    // carried forward in a new Exception.
                                                    if (ordr.Payments.FirstOrDefault(x => x.Type.Id == PaymentType.Id)?.IsProcessedExternally ?? false)
                                                    {
                                                        throw ex;
                                                    }
                                                    else
                                                    {
                                                        throw new Exception(ex.Message);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                PluginContext.Log.Info("Skip PayOrder. Payments.Sum(a => a.Sum): " + orderwithpayment.Payments.Sum(a => a.Sum));
                                            }
                                        }

                                        // The whole order is read again, so the reply reports its
                                        // status after all parts have been handled.
                                        order = PluginContext.Operations.GetOrderById(paymentRequest.orderId);

                                        // The reply reports the original requested total, not the
                                        // amount left after the loop.
                                        response.success = true;

                                        response.data = new
                                        {
                                            id = order.Id,
                                            status = order.Status.ToString(),
                                            cost = paidAmount
                                        };
                                    }
                                    else
                                    {
                                        // Makes repeated requests safe in the single-register
                                        // case. A payment of the plugin's type with non-null
                                        // CustomData whose id equals this request id means the
                                        // payment was already added, so adding is skipped.
                                        if (order.Payments.Any(x => x.Type.Id == payment_type.Id &&
                                            ((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData != null &&
                                            JsonConvert.DeserializeObject<PaymentData>(((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData).id == request.id))
                                        {
                                            PluginContext.Log.Info("Skip AddExternalPaymentItem " + paymentRequest.amount);
                                            PluginContext.Log.Info("Payments: " + JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                                        }
                                        else
                                        {
                                            // Unprocessed payments of any type are removed before
                                            // the new one is added. A removal that fails is logged
                                            // and skipped, so the rest of the path still runs.
                                            foreach (var unprocessedPayment in order.Payments.Where(a => a.Status == PaymentStatus.Unprocessed))
                                            {
                                                try
                                                {
                                                    PluginContext.Log.Info("Delete: " + unprocessedPayment.Type.Name);
                                                    PluginContext.Operations.DeletePaymentItem(unprocessedPayment, PluginContext.Operations.GetOrderById(order.Id), GetCredentials());
                                                }
                                                catch (Exception ex)
                                                {
                                                    PluginContext.Log.Error(ex.ToString());
                                                }
                                            }

                                            // The order is read again after the removals, so the
                                            // sum check below uses the current payments.
                                            order = PluginContext.Operations.GetOrderById(order.Id);

                                            // Example: with ResultSum 1000, remaining payments of
                                            // 400 and a request of 600, 400 plus 600 is at most
                                            // 1000, so the payment is added.
                                            if (order.Payments.Sum(a => a.Sum) + paymentRequest.amount <= order.ResultSum)
                                            {
                                                PluginContext.Log.Info("AddExternalPaymentItem " + paymentRequest.amount);

                                                operations.AddPaymentItem(paymentRequest.amount, additionalData: new ExternalPaymentItemAdditionalData() { CustomData = JsonConvert.SerializeObject(new PaymentData() { id = response.id, name = checkpos?.PointOfSale?.Name }) }, payment_type, PluginContext.Operations.GetOrderById(id), GetCredentials(), guest: null);

                                                // Uses the order as read before the add. A total
                                                // below ResultSum means this payment is partial, and
                                                // the operator is told so.
                                                if (order.Payments.Sum(a => a.Sum) + paymentRequest.amount < order.ResultSum)
                                                {
                                                    PluginContext.Operations.AddNotificationMessage($"Lorbebex: Заказ {order.Number} - Внесена частичная оплата {paymentRequest.amount}", "Lorbebex");
                                                }
                                            }
                                            else if (order.Payments.Any(x => x.Type.Id == payment_type.Id && x.Sum == paymentRequest.amount))
                                            {
                                                // If the sum check fails but a payment of the
                                                // plugin's type with exactly this amount already
                                                // exists, the request is treated as a repeat and
                                                // nothing is added.
                                                PluginContext.Log.Info("Skip AddExternalPaymentItem " + paymentRequest.amount);
                                                PluginContext.Log.Info("Payments: " + JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                                            }
                                            else
                                            {
                                                // Сумма платежа превышает сумму заказа
                                                response.data = new
                                                {
                                                    error = "SUM_IS_GREATER",
                                                    crmId = crmId
                                                };

                                                // The exception messages below become the failure
                                                // description through the payOrder catch.
                                                if (paymentRequest.amount > 0)
                                                {
                                                    if (order.ResultSum - order.Payments.Sum(a => a.Sum) > 0)
                                                    {
                                                        // Example: ResultSum 1000 with payments of 700 gives
                                                        // 300 as the largest amount that can still be added.
                                                        var available = order.ResultSum - order.Payments.Sum(a => a.Sum);
                                                        throw new Exception($"The sum received is greater than the order sum. Max available sum - {available}");
                                                    }
                                                }
                                                // Reached when the order has no balance left, so
                                                // other payments already fill it.
                                                throw new Exception("Невозможно добавить оплату в заказу, в заказе уже есть другие оплаты");
                                            }
                                        }

                                        order = PluginContext.Operations.GetOrderById(id);
                                        // Kept so the failure path below can check whether the
                                        // plugin's payment was already processed externally.
                                        var lorbebexPayment = order.Payments.FirstOrDefault(x => x.Type.Id == PaymentType.Id);

                                        // The order is closed only when its payments cover its
                                        // ResultSum. A partial payment leaves it open.
                                        if (order.Payments.Sum(a => a.Sum) >= order.ResultSum)
                                        {
                                            PluginContext.Log.Info("PayOrder");
                                            try
                                            {
                                                // The order is read again for PayOrder, so the call
                                                // works with the payment that was just added.
                                                operations.PayOrder(PluginContext.Operations.GetOrderById(id), separatePrecheque: true, credentials: GetCredentials(), chequeAdditionalInfo: null);
                                            }
                                            catch (EntityAlreadyInUseException)
                                            {
                                                PluginContext.Log.Error("Заказ заблокирован");
                                                response.success = false;
                                                response.description = $"crmId: {crmId} Заказ заблокирован";
                                                response.errorCode = "ORDER_BLOCKED";
                                                PluginContext.Operations.AddErrorMessage("Lorbebex - заказ заблокирован. Необходимо выйти из заказа.", "Lorbebex");
                                            }
                                            catch (Exception ex)
                                            {
                                                // If the plugin's payment is already processed
                                                // externally, the original exception is thrown
                                                // again. Otherwise only its message is carried
                                                // forward, as in the multi-register loop.
                                                if (lorbebexPayment.IsProcessedExternally)
                                                {
                                                    throw ex;
                                                }
                                                else
                                                {
                                                    throw new Exception(ex.Message);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A partially paid order stays open, and the reply
                                            // still reports success for the amount added.
                                            PluginContext.Log.Info($"Skip PayOrder {order.Number}");
                                        }

                                        order = PluginContext.Operations.GetOrderById(paymentRequest.orderId);
                                        response.success = true;
                                        // The reply carries the order id, the status after
                                        // payment, and the amount handled by this request.
                                        response.data = new
                                        {
                                            id = order.Id,
                                            status = order.Status.ToString(),
                                            cost = paymentRequest.amount
                                        };
                                    }
                                    #endregion
                                }
                                #endregion
                            }
                            catch (EntityAlreadyInUseException ex)
                            {
                                // A locked order at any step of payOrder gives ORDER_BLOCKED and a
                                // message on the operator's screen.
                                PluginContext.Log.Info(ex.ToString());
                                PluginContext.Log.Error("Заказ заблокирован");
                                response.success = false;
                                response.description = $"crmId: {crmId} Заказ заблокирован";
                                response.errorCode = "ORDER_BLOCKED";
                                PluginContext.Operations.AddErrorMessage("Lorbebex - заказ заблокирован. Необходимо выйти из заказа.", "Lorbebex");
                            }
                            catch (Exception ex)
                            {
                                // Every other payOrder failure is logged here, including the plain
                                // exceptions thrown from the payment steps above.
                                PluginContext.Log.Error(ex.ToString());

                                if (ex is EntityAlreadyInUseException)
                                {
                                    ex = new EntityAlreadyInUseException("Заказ заблокирован");
                                }

                                // Guid.Empty is used when there is no payment request.
                                // TryGetOrderById then returns an order or null, and null skips
                                // the rethrow check below.
                                var order = PluginContext.Operations.TryGetOrderById(paymentRequest?.orderId ?? Guid.Empty);
                                // If the plugin's payment is already processed externally, the
                                // exception is thrown again to the catches at the end of the
                                // switch. Otherwise the request fails here with the exception's
                                // message and an operator message.
                                if (order?.Payments.FirstOrDefault(x => x.Type.Id == PaymentType.Id)?.IsProcessedExternally == true)
                                {
                                    throw ex;
                                }
                                else
                                {
                                    response.success = false;
                                    response.description = $"crmId: {crmId} {ex.Message}";
                                    PluginContext.Operations.AddErrorMessage($"Lorbebex - ошибка оплаты. {ex.Message}", "Lorbebex");
                                }
                            }
                            finally
                            {
                                // Ends any beginPayment hold on this order after every payOrder
                                // attempt, whether it succeeded, failed or stopped early.
                                UnblockOrder(paymentRequest.orderId);
                            }

                            break;
                        #endregion

                        #region beginPayment
                        case "beginPayment":

                            var id_ = request.data.GetValue("orderId")?.ToString();
                            var timeout_ = request.data.GetValue("timeout");

                            // The hold lasts 300 seconds when no timeout is given. A value that is
                            // not an integer makes int.Parse throw to the catches at the end of
                            // the switch.
                            string timeout = timeout_?.ToString();
                            if(timeout == null) timeout = "300";

                            var duration = int.Parse(timeout);

                            // A missing sum is read as 0. Text that is not a number makes
                            // decimal.Parse throw to the catches at the end of the switch.
                            var beginSum = decimal.Parse(request.data.GetValue("sum")?.ToString() ?? "0");

                            if (string.IsNullOrEmpty(id_))
                            {
                                response.success = false;
                                response.errorCode = "INVALID_INPUT";
                                response.description = $"crmId: {crmId} Missing required field 'orderId'";
                                break;
                            }
                            else if (!Guid.TryParse(id_, out var id_GUID))
                            {
                                response.success = false;
                                response.errorCode = "INVALID_INPUT";
                                response.description = $"crmId: {crmId} Invalid orderId=" + id_ + ". Must be Guid";
                                break;
                            }
                            else if (duration < 0 || duration > int.MaxValue / 1000)
                            {
                                // The upper limit is int.MaxValue / 1000, which is 2147483
                                // seconds. This keeps the hold's millisecond value within int, as
                                // WaitOne requires for a TimeSpan.
                                response.success = false;
                                response.errorCode = "INVALID_INPUT";
                                response.description = $"crmId: {crmId} Invalid timeout=" + timeout;
                                break;
                            }
                            else
                            {
                                // An unknown order gives ORDER_NOT_FOUND before any sum check.
                                var order_ = PluginContext.Operations.TryGetOrderById(id_GUID);
                                if (order_ == null)
                                {
                                    response.success = false;
                                    response.errorCode = "ORDER_NOT_FOUND";
                                    response.description = $"crmId: {crmId} No such order {id_GUID}";
                                    break;
                                }
                                else if (Math.Abs(beginSum - (order_.ResultSum - order_.ProcessedPaymentsSum)) < 1)
                                {
                                    // Uses the same rule as payOrder: a sum within one unit of the
                                    // unpaid balance is snapped to it, and anything else fails
                                    // with SUM_MISMATCH below.
                                    beginSum = (order_.ResultSum - order_.ProcessedPaymentsSum);
                                }

                                if ((order_.ResultSum - order_.ProcessedPaymentsSum) != beginSum)
                                {
                                    response.success = false;
                                    response.errorCode = "SUM_MISMATCH";
                                    response.description = $"crmId: {crmId} beginPayment: Sum {beginSum} does not match order total {(order_.ResultSum - order_.ProcessedPaymentsSum)}";
                                    break;
                                }

                                // An order that already has a session is refused with
                                // ORDER_ALREADY_HOLDED, so two holds cannot compete for the same
                                // order.
                                if (HasSession(id_GUID))
                                {
                                    response.success = false;
                                    response.errorCode = "ORDER_ALREADY_HOLDED";
                                    response.description = $"crmId: {crmId} Order is already on hold";
                                    break;
                                }

                                var order = PluginContext.Operations.GetOrderById(order_.Id);

                                // The order comment is changed through the shared operation
                                // service before the hold starts. The order is then read again, so
                                // BlockOrder gets the updated copy.
                                PluginContext.Operations.ChangeOrderComment("Order editing by Lorbebex...", order, GetCredentials());

                                order = PluginContext.Operations.GetOrderById(order.Id);

                                // BlockOrder runs on a thread-pool thread. The lambda writes
                                // response.success, errorCode and description from that thread if
                                // BlockOrder fails.
                                var blockTask = Task.Run(() =>
                                {
                                    try
                                    {
                                        BlockOrder(order, duration);
                                        response.success = true;
                                    }
                                    catch(Exception ex)
                                    {
                                        PluginContext.Log.Error(ex.ToString());
                                        response.success = false;
                                        response.errorCode = "INTERNAL_ERROR";
                                        response.description = $"crmId: {crmId} " + ex.Message;
                                    }
                                });

                                // Checks every 100 ms until the hold's callback has registered a
                                // session or the task has ended. This thread is blocked the whole
                                // time.
                                while (!blockTask.IsCompleted && !HasSession(order.Id))
                                {
                                    Thread.Sleep(100);
                                }

                                // The request is answered as a failure only when the task has
                                // already finished with success set to false. Otherwise the hold
                                // counts as established.
                                if (blockTask.IsCompleted && response.success == false)
                                {
                                    break;
                                }

                                // unBlockTime is the local time of this reply plus the timeout,
                                // not the moment the hold began.
                                response.success = true;
                                response.description = "Заказ успешно заблокирован";
                                response.data = new
                                {
                                    orderId = order.Id,
                                    unBlockTime = DateTime.Now.AddSeconds(duration),
                                    crmId = crmId
                                };
                            }

                            break;
                        #endregion

                        #region cancelPayment
                        case "cancelPayment":

                            var id_p = request.data.GetValue("orderId")?.ToString();

                            // cancelPayment checks its input the same way beginPayment does: a
                            // missing orderId or one that is not a Guid gives INVALID_INPUT.
                            if (string.IsNullOrEmpty(id_p))
                            {
                                response.success = false;
                                response.errorCode = "INVALID_INPUT";
                                response.description = $"crmId: {crmId} Missing required field 'orderId'";
                                break;
                            }
                            else if (!Guid.TryParse(id_p, out var id_p_GUID))
                            {
                                response.success = false;
                                response.errorCode = "INVALID_INPUT";
                                response.description = $"crmId: {crmId} Invalid orderId=" + id_p + ". Must be Guid";
                                break;
                            }
                            else
                            {
                                var order_p = PluginContext.Operations.TryGetOrderById(id_p_GUID);

                                if (order_p == null)
                                {
                                    response.success = false;
                                    response.errorCode = "ORDER_NOT_FOUND";
                                    response.description = $"crmId: {crmId} No such order {id_p_GUID}";
                                    break;
                                }
                                else if (!HasSession(id_p_GUID))
                                {
                                    // HasSession only looks at sessions. An order with no session
                                    // is answered as already unblocked, which makes repeated
                                    // cancels succeed.
                                    response.success = true;
                                    response.description = $"crmId: {crmId} Заказ уже разблокирован";
                                    break;
                                }

                                // Releases the hold's semaphore, so its callback stops waiting
                                // before the timeout and gives up the order.
                                UnblockOrder(order_p.Id);

                                response.success = true;
                                response.description = $"crmId: {crmId} Заказ успешно разблокирован";
                            }

                            break;
                        #endregion
                        #region getHallPlan
                        case "getHallPlan":

                            // Only the text true, in any case, includes each section's tables.
                            // Otherwise tables is null and is left out of the JSON.
                            var includeTables = request.data.GetValue("includeTables")?.ToString().ToLower() == "true";

                            response.success = true;

                            var rootnode2 = PluginContext.Operations.GetHostTerminalsGroup();
                            var sections2 = PluginContext.Operations.GetTerminalsGroupRestaurantSections(rootnode2);

                            // Lazy projection, run during serialization. For each table, busy is
                            // true when GetAllOrders returns at least one order that is not
                            // closed. Tables are sorted by Number.
                            var sections_ = sections2.Select(x => new
                            {
                                id = x.Id,
                                defaultType = x.DefaultOrderType?.ToString(),
                                name = x.Name,
                                tables = includeTables ? x.Tables.OrderBy(t => t.Number).Select(y => new
                                {
                                    externalNumber = y.Number,
                                    name = y.Name,
                                    id = y.Id,
                                    seatingCapacity = y.SeatingCapacity,
                                    busy = GetAllOrders(y.Id).Where(o => o.Status != OrderStatus.Closed).Count() > 0
                                }) : null
                            });

                            response.data = new
                            {
                                sections = sections_
                            };

                            break;
                        #endregion

                        #region getTables
                        case "getTables":

                            var includeOrdersSummary = request.data.GetValue("includeOrdersSummary")?.ToString().ToLower() == "true";
                            var onlyFree = request.data.GetValue("onlyFree")?.ToString().ToLower() == "true";
                            // A missing sectionId is null and matches no section, so the request
                            // fails with INVALID_INPUT.
                            var sectionId = request.data.GetValue("sectionId")?.ToString();

                            response.success = true;

                            var rootnode3 = PluginContext.Operations.GetHostTerminalsGroup();
                            var sections3 = PluginContext.Operations.GetTerminalsGroupRestaurantSections(rootnode3);

                            // Compares against Guid.ToString(), which is lowercase and hyphenated.
                            // The sectionId must use that exact form, so an uppercase id is not
                            // found.
                            var section3 = sections3.FirstOrDefault(x => x.Id.ToString() == sectionId);

                            if (section3 == null)
                            {
                                response.success = false;
                                response.errorCode = "INVALID_INPUT";
                                response.description = $"crmId: {crmId} The section with ID={sectionId} does not exist.";
                                break;
                            }

                            // onlyFree keeps tables where GetAllOrders returns nothing, counting
                            // closed orders as well. gamingMode counts only orders that are not
                            // closed, and freeSeats is the table's full capacity. GetAllOrders can
                            // be called up to three times per table.
                            response.data = new
                            {
                                tables = section3
                                                   .Tables
                                                   .OrderBy(t => t.Number)
                                                   .Where(x => onlyFree == false || GetAllOrders(x.Id).Count == 0)
                                                   .Select(y => new
                                                   {
                                                       externalNumber = y.Number,
                                                       name = y.Name,
                                                       id = y.Id,
                                                       freeSeats = y.SeatingCapacity,
                                                       gamingMode = GetAllOrders(y.Id).Where(o => o.Status != OrderStatus.Closed).Count(),
                                                       orders = includeOrdersSummary ? GetAllOrders(y.Id).Where(o => o.Status != OrderStatus.Closed).Select(x => ConvertToOrder(x, pos: null, include_items: false)) : null
                                                   })
                            };
                            break;
                            #endregion
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled operation still reaches the finally block, so a reply with
                    // whatever fields were already set is sent.
                    PluginContext.Log.Info("Task canceled");
                }
                catch (PaymentActionFailedException ex)
                {
                    PluginContext.Log.Error(ex.Message);
                    response.success = false;
                    // The failure description includes the exception's Details. data is set to the
                    // fixed text PaymentError.
                    response.description = $"crmId: {crmId} {ex.Message} {ex.Details}";
                    response.data = "PaymentError";

                    PluginContext.Operations.AddErrorMessage($"Lorbebex - ошибка оплаты. {ex.Message}", "Lorbebex");
                }
                catch (EntityAlreadyInUseException)
                {
                    PluginContext.Log.Error("Заказ заблокирован");
                    response.success = false;
                    response.description = $"crmId: {crmId} Заказ заблокирован";
                    // Any locked order that reaches this catch gives ORDER_BLOCKED and a message
                    // to the operator.
                    response.errorCode = "ORDER_BLOCKED";
                    PluginContext.Operations.AddErrorMessage("Lorbebex - заказ заблокирован. Необходимо выйти из заказа.", "Lorbebex");
                }
                catch (CodeException ex)
                {
                    // The operator sees a message only for payOrder failures. Other methods only
                    // log the error and put it in the reply.
                    if (request.pluginMethod == "payOrder")
                    {
                        PluginContext.Operations.AddErrorMessage($"Lorbebex: {ex.Message}", "Lorbebex");
                    }

                    PluginContext.Log.Error(ex.ToString());
                    response.success = false;
                    response.description = $"crmId: {crmId} {ex.Message}";
                    // The CodeException's errorCode is passed to the server inside data, together
                    // with crmId.
                    response.data = new { error = ex.errorCode, crmId = crmId};
                }
                catch (Exception ex)
                {
                    if (request.pluginMethod == "payOrder")
                    {
                        PluginContext.Operations.AddErrorMessage($"Lorbebex: {ex.Message}", "Lorbebex");
                    }

                    PluginContext.Log.Error(ex.ToString());
                    response.success = false;
                    response.description = $"crmId: {crmId} {ex.Message}";
                }
                finally
                {
                    // Runs on every path after the response object is built, so each command
                    // handled by the switch produces one reply attempt.
                    PluginContext.Log.Info("Finally HandleMessage");

                    // Null fields are left out, so a success reply carries no errorCode or
                    // description unless the case set them.
                    string jsonResponse = JsonConvert.SerializeObject(response, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    PluginContext.Log.Info("Reponse: " + jsonResponse);

                    try
                    {
                        lock (_lock)
                        {
                            // Keeps the last reply and the time it was sent, under _lock.
                            _lastSentData = jsonResponse;
                            _lastSendTime = DateTime.Now;
                        }

                        // The reply is sent only while the socket is Open. Otherwise it is dropped
                        // after being logged.
                        if (ws_native.State == WebSocketState.Open)
                        {
                            // The send is not awaited. Failures are handed to LogExceptions, and
                            // the receive loop moves on at once.
                            ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(jsonResponse)),
                                WebSocketMessageType.Text, true, source.Token).LogExceptions();
                        }
                    }
                    catch (Exception ex)
                    {
                        CheckForCallbackSend(null);
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures before a response exists, such as invalid JSON or a null
                // request, and failures in the finally block. These are logged and no reply is
                // sent.
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Lazy iterator that reads the status field of request.data as a sequence of tokens.
        /// Matching is exact and case-sensitive. Any other text becomes New, so ["new", "paid"]
        /// yields New twice. A missing field yields nothing.
        /// </summary>
        private static IEnumerable<OrderStatus> GetStatusesFromString(Request request)
        {
            var statuses = request.data.GetValue("status");

            if (statuses != null)
            {
                foreach (var status in statuses)
                {
                    switch (status.ToString())
                    {
                        case "new":
                            yield return OrderStatus.New;
                            break;
                        case "bill":
                            yield return OrderStatus.Bill;
                            break;
                        case "deleted":
                            yield return OrderStatus.Deleted;
                            break;
                        case "closed":
                            yield return OrderStatus.Closed;
                            break;
                        default:
                            yield return OrderStatus.New; // Default fallback
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the order inside ExecuteContinuousOperation until UnblockOrder releases the
        /// semaphore or the given number of seconds passes. A Semaphore with count 0 and maximum 1
        /// makes the callback block until one of those happens.
        /// </summary>
        private void BlockOrder(IOrder order, int seconds)
        {
            var sm = new Semaphore(0, 1);

            lock (_sessionsLock)
            {
                // Ends any earlier hold on the same order before the new semaphore is registered.
                // The nested lock in UnblockOrder is allowed because the same thread already holds
                // it.
                UnblockOrder(order.Id);
                semaphors[order.Id] = sm;
            }

            PluginContext.Operations.ExecuteContinuousOperation(os =>
            {
                // The comment is set again, this time through the continuous operation's service,
                // so the change belongs to the hold.
                os.ChangeOrderComment("Order editing by Lorbebex...", order, GetCredentials());

                lock (_sessionsLock)
                {
                    // The session is registered only if this semaphore is still the active one. If
                    // UnblockOrder or a newer BlockOrder replaced it in the meantime, this
                    // callback registers nothing and just waits out its semaphore.
                    if (semaphors.TryGetValue(order.Id, out var active) && active == sm)
                    {
                        if (!sessions.ContainsKey(order.Id))
                        {
                            sessions.Add(order.Id, os);
                        }
                        else
                        {
                            sessions[order.Id] = os;
                        }
                    }
                }

                // Returns when UnblockOrder calls Release or when the timeout passes. A duration
                // of 0 returns at once and ends the hold immediately.
                sm.WaitOne(TimeSpan.FromSeconds(seconds));

                lock (_sessionsLock)
                {
                    // Removes only its own entries. If UnblockOrder already cleared them, or a
                    // newer hold took their place, nothing is removed here.
                    if (semaphors.TryGetValue(order.Id, out var current) && current == sm)
                    {
                        semaphors.Remove(order.Id);
                        sessions.Remove(order.Id);
                    }
                }
            });
        }

        /// <summary>
        /// Tells the server that an order is no longer held. The message has a new random id, uses
        /// a method field rather than pluginMethod, and puts the order id in data.
        /// </summary>
        public void SendOrderUnlocked(Guid id)
        {
            try
            {
                var json = JsonConvert.SerializeObject(new
                {
                    id = Guid.NewGuid(),
                    method = "unlockOrder",
                    data = new { orderId = id }
                });

                PluginContext.Log.Info(json);

                // Sent only while the socket is Open, without awaiting. Errors while building or
                // starting the send are logged.
                if (ws_native.State == WebSocketState.Open)
                {
                    ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Static, so payOrder's finally block and cancelPayment can both call it. Calling it for
        /// an order that has no semaphore does nothing.
        /// </summary>
        public static void UnblockOrder(Guid id)
        {
            lock (_sessionsLock)
            {
                if (semaphors.ContainsKey(id))
                {
                    try
                    {
                        // Release wakes the waiting BlockOrder callback. If that semaphore is
                        // already at its maximum count of 1, Release throws a
                        // SemaphoreFullException, which is logged.
                        semaphors[id].Release();
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                    finally
                    {
                        // Removal is in finally, so both maps are cleared even when Release
                        // throws. BlockOrder's own cleanup then finds no matching entry.
                        semaphors.Remove(id);
                        sessions.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Looks only at sessions. While a hold's callback has not yet registered, the order counts
        /// as not held, even though a semaphore already exists for it.
        /// </summary>
        private static bool HasSession(Guid id)
        {
            lock (_sessionsLock)
            {
                return sessions.ContainsKey(id);
            }
        }

        /// <summary>
        /// Flattens an order into the Order DTO sent to the server. The pos argument is passed on
        /// only to GetOrderItems.
        /// </summary>
        public static Order ConvertToOrder(IOrder a, IPointOfSale pos = null, bool include_items = true)
        {
            var customers = a.CustomerIds.Select(x => PluginContext.Operations.GetClientById(x)).FirstOrDefault();

            var type = SolbeTia.PaymentType;

            // Times are formatted without a time zone. sum is truncated, so 1234.99 becomes 1234,
            // while total keeps FullSum. discounts carry negated sums. unPaid is ResultSum minus
            // ProcessedPaymentsSum. service and tips are always 0. tables stays lazy until
            // serialization.
            return new Order
            {
                orderId = a.Id.ToString(),
                number = a.Number,
                status = a.Status.ToString(),
                createdAt = a.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                closeTime = a.CloseTime?.ToString("yyyy-MM-ddTHH:mm:ss"),
                waiter = a.Waiter == null ? null : new { id = a.Waiter.Id, name = a.Waiter.Name, cellPhone = a.Waiter.CellPhone },
                tables = a.Tables.Select(x => x.Id),
                tableNumber = a.Tables.FirstOrDefault()?.Number.ToString() ?? "",
                total = a.FullSum,
                sum = Math.Truncate(a.ResultSum),
                items = include_items ? GetOrderItems(a, a.Items, pos) : null,
                discounts = a.AppliedDiscounts.Select(x => new Discount
                {
                    discountType = new
                    {
                        name = x.Discount.DiscountType.Name.ToString()
                    },
                    sum = -x.DiscountSum
                }).ToList(),
                service = 0,
                tips = 0,
                unPaid = a.ResultSum - a.ProcessedPaymentsSum,
                isReserve = a.Reserve != null,
                duration = (DateTime.Now).Subtract(a.OpenTime)

            };
        }

        /// <summary>
        /// Builds one flat list in item order. Modifiers are attached to the entry added last
        /// before them. Deleted items and item types other than product and compound are left out.
        /// </summary>
        public static List<Item> GetOrderItems(IOrder order, IReadOnlyList<IOrderRootItem> items, IPointOfSale pos = null)
        {
            var products = new List<Item>();

            foreach (var item in items)
            {
                // Deleted items are skipped completely, together with their modifiers.
                if (item.Deleted == false)
                {
                    if (item is IOrderProductItem)
                    {
                        var product = item as IOrderProductItem;

                        // discount is list price times quantity minus the result sum. For example,
                        // price 200, amount 2 and ResultSum 350 give a discount of 50.
                        products.Add(new Item

                        {
                            positionId = product.Id.ToString(),
                            productId = product.Product.Id.ToString(),
                            name = product.Product.Name,
                            qty = product.Amount,
                            price = product.Price,
                            discount = (product.Price * product.Amount) - product.ResultSum,
                            sum = product.ResultSum,
                            appliedModifiers = new List<Item>()
                        });

                        // The modifier discount here uses PayableAmount, so free units are not
                        // counted as discount. freeOfCharge is Amount minus PayableAmount.
                        foreach (var modifier in (item as IOrderProductItem).AssignedModifiers)
                        {
                            products.LastOrDefault().appliedModifiers.Add(new Item()
                            {
                                positionId = modifier.Id.ToString(),
                                name = modifier.Product.Name,
                                qty = modifier.Amount,
                                freeOfCharge = modifier.Amount - modifier.PayableAmount,
                                price = modifier.Price,
                                sum = modifier.ResultSum,
                                discount = (modifier.Price * modifier.PayableAmount) - modifier.ResultSum
                            });
                        }

                        continue;
                    }

                    // A compound dish becomes separate entries for its primary and secondary
                    // components. Each entry uses the dish's amount, not the component's.
                    if (item is IOrderCompoundItem)
                    {
                        var dish = item as IOrderCompoundItem;

                        if (dish.PrimaryComponent != null)
                        {
                            products.Add(new Item
                            {
                                positionId = dish.PrimaryComponent.Id.ToString(),
                                name = dish.PrimaryComponent.Product.Name,
                                qty = dish.Amount,
                                price = dish.PrimaryComponent.Price,
                                appliedModifiers = new List<Item>(),
                                sum = dish.PrimaryComponent.ResultSum,
                                discount = (dish.PrimaryComponent.Price * dish.Amount) - dish.PrimaryComponent.ResultSum
                            });

                            // Modifier discounts on components use Amount, not PayableAmount,
                            // unlike modifiers on product items.
                            if (dish.PrimaryComponent.Modifiers.Count > 0)
                            {
                                foreach (var modifier in dish.PrimaryComponent.Modifiers)
                                {
                                    products.LastOrDefault().appliedModifiers.Add(new Item()
                                    {
                                        positionId = modifier.Id.ToString(),
                                        name = modifier.Product.Name,
                                        qty = modifier.Amount,
                                        freeOfCharge = modifier.Amount - modifier.PayableAmount,
                                        price = modifier.Price,
                                        sum = modifier.ResultSum,
                                        discount = (modifier.Price * modifier.Amount) - modifier.ResultSum
                                    });
                                }
                            }
                        }

                        // The secondary component is added after the primary one, so it becomes
                        // the last entry in the list.
                        if (dish.SecondaryComponent != null)
                        {
                            products.Add(new Item
                            {
                                positionId = dish.SecondaryComponent.Id.ToString(),
                                name = dish.SecondaryComponent.Product.Name,
                                qty = dish.Amount,
                                price = dish.SecondaryComponent.Price,
                                appliedModifiers = new List<Item>(),
                                sum = dish.SecondaryComponent.ResultSum,
                                discount = (dish.SecondaryComponent.Price * dish.Amount) - dish.SecondaryComponent.ResultSum
                            });

                            if (dish.SecondaryComponent.Modifiers.Count > 0)
                            {
                                foreach (var modifier in dish.SecondaryComponent.Modifiers)
                                {
                                    products.LastOrDefault().appliedModifiers.Add(new Item()
                                    {
                                        positionId = modifier.Id.ToString(),
                                        name = modifier.Product.Name,
                                        qty = modifier.Amount,
                                        freeOfCharge = modifier.Amount - modifier.PayableAmount,
                                        price = modifier.Price,
                                        sum = modifier.ResultSum,
                                        discount = (modifier.Price * modifier.Amount) - modifier.ResultSum
                                    });
                                }
                            }
                        }

                        // Common modifiers are attached to whichever entry was added last, which
                        // is the secondary component when the dish has one and the primary
                        // component otherwise.
                        foreach (var modifier in dish.CommonModifiers)
                        {
                            products.LastOrDefault().appliedModifiers.Add(new Item()
                            {
                                positionId = modifier.Id.ToString(),
                                name = modifier.Product.Name,
                                qty = modifier.Amount,
                                freeOfCharge = modifier.Amount - modifier.PayableAmount,
                                price = modifier.Price,
                                sum = modifier.ResultSum,
                                discount = (modifier.Price * modifier.Amount) - modifier.ResultSum
                            });
                        }

                        continue;
                    }

                    // Other root item types are logged with their id and type name and are not
                    // included in the list.
                    PluginContext.Log.Info(item.Id + " " + item.GetType().FullName.ToString());
                }
            }

            return products;
        }

        /// <summary>
        /// Authenticates again on every call. With a user it uses AuthenticateByUser, and without
        /// one it uses the PIN stored in the plugin settings.
        /// </summary>
        public static ICredentials GetCredentials(IUser user = null)
        {
            // Обычный пользователь
            if (user is not null)
            {
                // A new Guid is passed with each user authentication.
                return PluginContext.Operations.AuthenticateByUser(user, Guid.NewGuid());
            }

            // Пользователь по умолчанию для плагина (устаревший спрособ)
            return PluginContext.Operations.AuthenticateByPin(Settings.Default.pin);
        }

        public async void CheckForCallbackSend(object state)
        {
        }

        /// <summary>
        /// Sends a get_settings request over the socket and blocks the calling thread for up to one
        /// minute, waiting for HandleMessageAsync to store the reply under the same id. Returns the
        /// parsed settings with error null. Otherwise it returns null with an error text, and
        /// restaurant_exists stays null unless the reply was successful.
        /// </summary>
        internal ObdatecSettings GetSettings(out string error, out bool? restaurant_exists)
        {
            restaurant_exists = null;

            try
            {
                var r = new ConnnectRequest() { organizationId = organization_id, terminalId = terminal_id, crmId = crmId, id = Guid.NewGuid(), pluginMethod = "get_settings", data = new { } };

                lock (data)
                {
                    // The id is registered before sending, so a reply that arrives quickly is
                    // still recognised as a reply and not handled as a command.
                    _pendingRequests.Add(r.id);
                }

                var json = JsonConvert.SerializeObject(r, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                PluginContext.Log.Info("Request: " + json);

                try
                {
                    if (ws_native.State == WebSocketState.Open)
                    {
                        // The send is started without awaiting. If the socket is not Open, nothing
                        // is sent and the wait below runs out after one minute.
                        ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                        _isWebSocketConnected = true;
                    }
                }
                catch (WebSocketException)
                {
                    _isWebSocketConnected = false;
                    CheckForCallbackSend(null);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                }

                var sw = new Stopwatch();
                sw.Start();

                // Checks every 100 ms, under the same lock that HandleMessageAsync uses to store
                // replies, until the reply appears or one minute has passed.
                while (sw.Elapsed < TimeSpan.FromMinutes(1))
                {
                    Thread.Sleep(100);
                    lock (data)
                    {
                        if (data.ContainsKey(r.id))
                        {
                            break;
                        }
                    }
                }

                if (data.ContainsKey(r.id))
                {
                    try
                    {
                        if (data[r.id].success == true)
                        {
                            restaurant_exists = true;
                            // The useful payload is the raw_response field, a JSON string that is
                            // parsed again below.
                            var _json = data[r.id].data.GetValue("raw_response").ToString();

                            // Turns each property of data.settings.obdatecPartnerInfo into a key
                            // and value line, with lines joined by CRLF. If that object is missing
                            // or empty, Aggregate throws and the catch below returns null with a
                            // generic server error.
                            var text = ((((((JsonConvert.DeserializeObject<JObject>(_json).GetValue("data") as JObject).GetValue("settings") as JObject).GetValue("obdatecPartnerInfo") as JObject)?.ToList())?.Values()?.Select(a => { return $"{a.Path.Split('.').Last()}: {a?.ToString()}"; })).Aggregate((a, b) => a + "\r\n" + b));

                            // Keys that contain special characters appear in the path as
                            // obdatecPartnerInfo['key'] and are not split by the dot. Stripping
                            // the wrapper turns that form into plain key text.
                            text = text.Replace("obdatecPartnerInfo['", "").Replace("']", "");

                            var r1 = JsonConvert.DeserializeObject<ConnectResponse>(_json);

                            // If the reply has no settings object, a new default one is used, so
                            // access_token and text can still be set on it.
                            var settings = r1?.data?.settings ?? new();

                            settings.access_token = r1.data?.access_token;
                            settings.text = text;

                            error = null;
                            return settings;
                        }
                        else
                        {
                            if(r.errorCode == "NoContent")
                            {
                                restaurant_exists = false;
                            }

                            error = r.description;
                            return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                        error = "Ошибка сервера";
                        return null;
                    }
                }
                else
                {
                    // No reply arrived within the minute, so the caller gets null with a message
                    // saying that the service did not answer.
                    error = "Не получено ответ от сервиса";
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any other failure returns null with the exception message as the error.
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Starts the close handshake without awaiting it, then cancels source. Cancelling source
        /// makes the receive loop leave through its cancellation branch and cancels any pending
        /// send that uses the same token.
        /// </summary>
        public void Dispose()
        {
            try
            {
                ws_native?.CloseAsync(WebSocketCloseStatus.Empty, "", source.Token).LogExceptions();
                source.Cancel();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public WebSocketState State
        {
            get
            {
                // Reports Closed when no socket has been created yet.
                return ws_native?.State ?? WebSocketState.Closed;
            }
        }

        /// <summary>
        /// Starts the close handshake without awaiting it. Unlike Dispose, it does not cancel the
        /// token, so the receive loop keeps running until the socket leaves the Open state.
        /// </summary>
        internal void Close()
        {
            ws_native.CloseAsync(WebSocketCloseStatus.Empty, "", source.Token);
        }
    }
}
