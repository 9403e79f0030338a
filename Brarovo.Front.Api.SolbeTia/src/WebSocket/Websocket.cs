/*
 * Keeps one client WebSocket connection to the payment server, receives text commands, dispatches
 * each to a handler from CommandHandlerFactory and writes the JSON answer back on the same socket.
 * InitSocketAsync builds and connects a fresh socket with a bearer token, then starts
 * ListenSocketAsync in the background. The listener reassembles frames into messages and passes
 * each one in turn to HandleMessageAsync. The last answer and its send time are kept under a
 * one-slot semaphore, so SendCallbackIfRequired can post that answer over HTTP when the socket
 * fails. One cancellation source, cancelled in Dispose, stops connecting, listening and sending.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.SolbeTia.Extensions;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.Plugins.Common.Http;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Orders;
using Brarovo.Front.Api.SolbeTia.Properties;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.SolbeTia.Troubles;
using Brarovo.Front.Api.SolbeTia.WebSocket.CommandHandlers;
using Brarovo.Front.Api.UI;
using WebRequest = System.Net.WebRequest;

namespace Brarovo.Front.Api.SolbeTia.WebSocket
{
    public class Websocket : IDisposable
    {
        public string Server;
        /// <summary>
        /// Static, so every instance shares these identifiers. InitSocketAsync overwrites them on
        /// each connect, and HandleMessageAsync reads CrmId for error text.
        /// </summary>
        public static string OrganizationId;
        public static string CrmId;
        public static string TerminalId;
        Uri uri;
        /// <summary>
        /// lastSentData and lastSendTime are read and written only inside the callback semaphore.
        /// lastSendTime starts at DateTime.MinValue, which keeps the HTTP fallback from firing
        /// before any answer has been recorded.
        /// </summary>
        private string lastSentData;
        private DateTime lastSendTime;
        private bool isWebSocketConnected = false;

        private readonly SettingsManager settingsManager;
        private readonly OrdersManager ordersManager;
        private readonly TroubleManager troubleManager;
        private readonly CommandHandlerFactory commandFactory;

        /// <summary>
        /// Regenerated on each connect and reused as the bearer value for both the socket handshake
        /// and the HTTP callback.
        /// </summary>
        private string serviceToken;

        static readonly PluginLogger _logger = new PluginLogger(nameof(Websocket));

        System.Net.WebSockets.ClientWebSocket ws_native;

        /// <summary>
        /// An initial count of 1 with a maximum of 1 makes this a mutual-exclusion lock, shared by
        /// the sync and async wrappers further down.
        /// </summary>
        private readonly SemaphoreSlim callbackSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Its token goes to ConnectAsync, the listener and every SendAsync, so cancelling it in
        /// Dispose stops all three. It is created once per instance.
        /// </summary>
        private CancellationTokenSource source = new CancellationTokenSource();
        /// <summary>
        /// 0 means idle and 1 means a connect is running. It is changed only through Interlocked
        /// calls.
        /// </summary>
        private int initSocketInProgress = 0;

        /// <summary>
        /// Server starts from the WebSocketServer setting. Each InitSocketAsync replaces it with a
        /// freshly fetched address.
        /// </summary>
        public Websocket(SettingsManager settingsManager, OrdersManager ordersManager, TroubleManager troubleManager, CommandHandlerFactory commandHandlerFactory)
        {
            _logger.Info("Start socket", ".ctor");

            Server = settingsManager.WebSocketServer;
            this.settingsManager = settingsManager;
            this.ordersManager = ordersManager;
            this.troubleManager = troubleManager;
            this.commandFactory = commandHandlerFactory;
        }

        public void Dispose()
        {
            try
            {
                // Cancelling first stops the listener loop and pending sends before the close.
                // Close uses its own timeout source, so disposing this one beforehand does not
                // affect it.
                source.Cancel();
                source.Dispose();
                Close();

                callbackSemaphore?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on dispose WebSocket", ex, nameof(Dispose));
            }
        }

        /// <summary>
        /// Reports Closed while no socket has been created yet.
        /// </summary>
        public System.Net.WebSockets.WebSocketState State => ws_native?.State ?? System.Net.WebSockets.WebSocketState.Closed;

        public string CloseStatusDescription
        {
            get
            {
                if (ws_native != null)
                {
                    return ws_native.CloseStatusDescription;
                }

                // Returned instead of null before the first connect.
                return "Native socket is null";
            }
        }


        internal async Task<bool> InitSocketAsync()
        {
            // Example: a second call made while the first is still awaiting ConnectAsync sees 1,
            // logs, and returns false without touching the socket. The first call's finally block
            // resets the flag to 0 on every exit path.
            if (Interlocked.CompareExchange(ref initSocketInProgress, 1, 0) != 0)
            {
                _logger.Info("Init socket already in progress, skip", nameof(InitSocketAsync));
                return false;
            }

            try
            {
                _logger.Info("Init socket start", nameof(InitSocketAsync));

                OrganizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();              //Filials
                CrmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
                TerminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();       //Terminals

                // Derived from the identifiers just read, so the token changes if the host reports
                // different ones.
                serviceToken = PaymentServiceTokenGenerator.GenerateToken(OrganizationId, TerminalId, CrmId);

                // The old socket is disposed before the field is replaced. Errors from that
                // disposal are logged and do not stop the reconnect.
                var previousSocket = ws_native;
                if (previousSocket != null)
                {
                    try
                    {
                        previousSocket.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error disposing previous socket", ex, nameof(InitSocketAsync));
                    }
                }

                ws_native = new System.Net.WebSockets.ClientWebSocket();
                ws_native.Options.SetRequestHeader("Authorization", $"Bearer {serviceToken}");
                // 64 KB receive and send buffers, the same size as the per-read buffer in
                // ListenSocketAsync.
                ws_native.Options.SetBuffer(1024 * 64, 1024 * 64);
                ws_native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                // Fetched again on every connect, so a changed server address takes effect at the
                // next reconnect.
                Server = settingsManager.GetAndUpdateWebSocketServerAddress();
                uri = new Uri($"{Server}/ws?organizationId={OrganizationId}&terminalId={TerminalId}&crmId={CrmId}&version={SolbeTia.FileVersion}");


                _logger.Info($"Connect socket to: '{uri.ToString()}'", nameof(InitSocketAsync));

                // Can be interrupted only through source, which is cancelled in Dispose.
                await ws_native.ConnectAsync(uri, source.Token);

                isWebSocketConnected = true;

                _logger.Info("Connected", nameof(InitSocketAsync));

                PluginContext.Operations.AddNotificationMessage("SolbeTia: Соединение установлено", "SolbeTia");

                _logger.Info($"State: {ws_native.State}", nameof(InitSocketAsync));

                try
                {

                    // Not awaited. The returned task is handed to LogExceptions, and
                    // InitSocketAsync returns true as soon as the connection is open. The
                    // surrounding catch covers only a synchronous throw while starting the
                    // listener.
                    ListenSocketAsync(source.Token).LogExceptions();
                }
                catch (Exception ex)
                {
                    _logger.Error("Error while starting socket listener", ex, nameof(InitSocketAsync));
                }

                return true;
            }
            catch (System.Net.WebSockets.WebSocketException ex)
            {
                // A socket-level failure triggers the HTTP fallback for the last recorded answer.
                // That call is not awaited, so the method returns false without waiting for the
                // post.
                _logger.Error("Init socket failed", ex, nameof(InitSocketAsync));
                isWebSocketConnected = false;
                SendCallbackIfRequired();

                return false;
            }
            catch (Exception ex)
            {
                // Any other failure shows an error message in the host instead of trying the HTTP
                // fallback.
                _logger.Error("Init socket failed", ex, nameof(InitSocketAsync));
                isWebSocketConnected = false;

                PluginContext.Operations.AddErrorMessage(
                        "SolbeTia: Соединение не установлено. Обратитесь к администратору",
                        "SolbeTia");

                return false;
            }
            finally
            {
                // Runs on success and on both failure paths, so a later call can start a new
                // connect.
                Interlocked.Exchange(ref initSocketInProgress, 0);
            }
        }

        public async Task ListenSocketAsync(CancellationToken token)
        {
            _logger.Info("Start listen socket", nameof(ListenSocketAsync));

            // Collects the text of a message spread over several frames until EndOfMessage
            // arrives.
            string sb = "";
            // One decoder serves the whole loop, so a partial UTF-8 sequence at the end of one
            // frame joins the bytes at the start of the next.
            var decoder = Encoding.UTF8.GetDecoder();

            while (true)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    _logger.Info($"Socket state: {ws_native.State}", nameof(ListenSocketAsync));

                    // While the socket is connecting, the loop only waits out the one-second delay
                    // in finally and then checks again.
                    if (ws_native.State == System.Net.WebSockets.WebSocketState.Connecting)
                    {
                        continue;
                    }

                    const int maxMessageSize = 1024 * 64;
                    var buffer = new ArraySegment<byte>(new byte[maxMessageSize]);

                    // Any state other than Open or Connecting, such as Closed or Aborted, disposes
                    // the socket and ends the listener. A new socket comes only from another
                    // InitSocketAsync call.
                    if (ws_native.State != System.Net.WebSockets.WebSocketState.Open)
                    {
                        ws_native?.Dispose();

                        _logger.Info("Reconnect", nameof(ListenSocketAsync));

                        return;
                    }
                    else if (ws_native.State == System.Net.WebSockets.WebSocketState.Open)
                    {
                        System.Net.WebSockets.WebSocketReceiveResult result = await ws_native.ReceiveAsync(buffer, token);
                        _logger.Info($"Result type: {result.MessageType}", nameof(ListenSocketAsync));

                        // A Close frame from the server also disposes the socket and ends the
                        // listener.
                        if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                        {
                            ws_native?.Dispose();
                            _logger.Info("Reconnect", nameof(ListenSocketAsync));

                            return;
                        }
                        else if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Text)
                        {
                            // Only the first result.Count bytes of the 64 KB buffer were filled by
                            // this read.
                            var bytes = buffer.Take(result.Count).ToArray();
                            // EndOfMessage is passed as the flush flag. A middle frame ending with
                            // the first byte of a two-byte character contributes no char for it;
                            // the decoder holds that byte for the next frame. On the last frame
                            // the decoder is flushed and reset for the next message.
                            var chars = new char[decoder.GetCharCount(bytes, 0, bytes.Length, result.EndOfMessage)];
                            decoder.GetChars(bytes, 0, bytes.Length, chars, 0, result.EndOfMessage);
                            sb += new string(chars);

                            _logger.Info($"Receive: ({result.EndOfMessage}): {sb}", nameof(ListenSocketAsync));

                            if (result.EndOfMessage)
                            {
                                // Awaited before the next ReceiveAsync, so commands are handled
                                // strictly one after another and a slow handler delays reading.
                                await HandleMessageAsync(sb);
                                sb = "";
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop without the HTTP fallback.
                    _logger.Info("Task canceled", nameof(ListenSocketAsync));
                    return;
                }
                catch (Exception e)
                {
                    // Any other error logs the inner exception, fires the HTTP fallback without
                    // awaiting it, and ends the listener.
                    var e_ = e.GetInnerException();
                    _logger.Error("Error while receiving socket message", e_, nameof(ListenSocketAsync));

                    _logger.Info("Reconnect", nameof(ListenSocketAsync));

                    SendCallbackIfRequired();

                    return;
                }
                finally
                {
                    // Runs on every pass, including those that end in continue or return. Each
                    // pass therefore waits one second before the loop goes on or the method
                    // completes, and at most one frame is read per second.
                    await Task.Delay(1000);
                }
            }
        }

        private async Task HandleMessageAsync(string text)
        {
            try
            {
                _logger.Info($"Handle message: {text}", nameof(HandleMessageAsync));
                // A JSON parse error here is outside the inner try. It reaches the outer catch, is
                // only logged, and no answer is sent.
                var request_obj = JsonConvert.DeserializeObject<WebSocketRequest>(text);
                // Starts as true; only a handler result can turn the answer off.
                bool needAnswer = true;

                // Copies the routing fields from the request so the server can match the answer to
                // it. Input that deserializes to null, such as the text "null", gets an empty
                // response instead.
                var response = request_obj == null ? new WebSocketResponse() : new WebSocketResponse
                {
                    id = request_obj.id,
                    pluginMethod = request_obj.pluginMethod,
                    pluginModuleId = request_obj.pluginModuleId,

                    organizationId = request_obj.organizationId,
                    crmId = request_obj.crmId,
                    terminalId = request_obj.terminalId,
                    pluginName = request_obj.pluginName,
                };

                try
                {
                    if (request_obj == null)
                    {
                        response.success = false;
                        response.data = new { };
                        response.errorCode = "INVALID_INPUT";
                        response.description = "Request is not valid";
                        needAnswer = true;
                        // Returning inside the try still runs the finally below, which sends this
                        // error answer.
                        return;
                    }

                    var handler = this.commandFactory.GetHandler(request_obj);

                    if (handler == null)
                    {
                        response.success = false;
                        response.data = new { };
                        response.errorCode = "INVALID_INPUT";
                        response.description = $"Command '{request_obj.pluginMethod}' not supported";
                        needAnswer = true;
                        return;
                    }

                    // An exception from the handler, such as BeginPaymentCommandHandler's
                    // ArgumentException for an empty orderId, lands in the catch below.
                    var handleResult = await handler.Handle(request_obj);

                    if (handleResult == null)
                    {
                        response.success = false;
                        response.data = new { };
                        response.errorCode = "INTERNAL_ERROR";
                        response.description = "Handler result is null";
                        needAnswer = true;
                        return;
                    }

                    response.description = handleResult.description;
                    response.success = handleResult.success;
                    response.data = handleResult.data;
                    response.errorCode = handleResult.errorCode;
                    // The handler decides whether any answer is sent.
                    needAnswer = handleResult.needAnswer;

                }
                catch (Exception ex)
                {
                    _logger.Error("Error while handling websocket command", ex, nameof(HandleMessageAsync));
                    response.success = false;
                    // The exception message is sent back to the server, prefixed with the static
                    // CrmId.
                    response.description = "CrmId: " + CrmId + ". " + ex.Message;
                    response.errorCode = "INTERNAL_ERROR";
                    needAnswer = true;
                }
                finally
                {
                    _logger.Info("Finally HandleMessage", nameof(HandleMessageAsync));

                    if (needAnswer)
                    {

                        // Null properties are left out of the JSON, so fields such as errorCode
                        // are absent whenever they hold null.
                        string response_string = JsonConvert.SerializeObject(response, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                        _logger.Info($"Response: {response_string}", nameof(HandleMessageAsync));

                        try
                        {
                            // The answer is recorded before the send is tried. The HTTP fallback
                            // can therefore resend it even when the socket send never happens.
                            // This Wait blocks the thread while an HTTP callback holds the
                            // semaphore.
                            WithCallbackSemaphoreLock(() =>
                            {
                                lastSentData = response_string;
                                lastSendTime = DateTime.Now;
                            });
                            // When the socket is not Open, the answer is only recorded and not
                            // sent.
                            if (ws_native.State == System.Net.WebSockets.WebSocketState.Open)
                            {

                                // Not awaited. A send that fails later goes to LogExceptions, not
                                // to the catch below.
                                ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(response_string)), System.Net.WebSockets.WebSocketMessageType.Text, true, source.Token).LogExceptions();
                            }
                        }
                        catch (Exception ex)
                        {
                            SendCallbackIfRequired();
                            _logger.Error("Error while sending websocket response", ex, nameof(HandleMessageAsync));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling websocket message", ex, nameof(HandleMessageAsync));
            }
        }


        /// <summary>
        /// Posts the last recorded answer over HTTP only when it was recorded no more than
        /// Settings.Default.timeout seconds ago. Example: with a timeout of 30 and an answer
        /// recorded 12 seconds ago, it posts and then sets lastSendTime to DateTime.MinValue, so a
        /// second failure does not post the same answer again. An answer recorded 45 seconds ago is
        /// not posted.
        /// </summary>
        public async Task SendCallbackIfRequired()
        {
            await WithCallbackSemaphoreLockAsync(async () =>
                {
                    if ((DateTime.Now - lastSendTime).TotalSeconds <= Settings.Default.timeout)
                    {
                        await SendCallback(lastSentData);
                        lastSendTime = DateTime.MinValue;
                    }
                }
            );
        }

        /// <summary>
        /// Posts the given JSON to the callback path under settingsManager.Server, using the stored
        /// bearer token. Any failure, including a non-success status that EnsureSuccessStatusCode
        /// turns into an exception, is logged and yields null. Otherwise the response body is
        /// returned.
        /// </summary>
        async Task<string> SendCallback(string request)
        {
            try
            {
                // A new HttpClient is created and disposed for each callback.
                using (var client = new HttpClient())
                {
                    string url = UrlHelper.CombineUrl(settingsManager.Server, "api/operation/plugin/callback");

                    _logger.Info($"POST to URL: {url}", nameof(SendCallback));
                    _logger.Info($"Request: {request}", nameof(SendCallback));

                    var content = new StringContent(request, Encoding.UTF8, "application/json");

                    client.DefaultRequestHeaders.Add("Authorization", $"Bearer {serviceToken}");

                    var responseMessage = await client.PostAsync(UrlHelper.CombineUrl(settingsManager.Server,
                                "api/operation/plugin/callback"), content);

                    responseMessage.EnsureSuccessStatusCode();
                    string responseString = await responseMessage.Content.ReadAsStringAsync();
                    _logger.Info($"Response: {responseString}", nameof(SendCallback));

                    return responseString;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on send request", ex, nameof(SendCallback));
            }

            return null;
        }

        /// <summary>
        /// Both wrappers take the same one-slot semaphore, so recording an answer never interleaves
        /// with the fallback check. The async variant holds the semaphore across the whole HTTP
        /// post.
        /// </summary>
        private async Task WithCallbackSemaphoreLockAsync(Func<Task> action)
        {
            try
            {
                await callbackSemaphore.WaitAsync();
                await action();
            }
            finally
            {
                callbackSemaphore.Release();
            }
        }

        private void WithCallbackSemaphoreLock(Action action)
        {
            try
            {
                callbackSemaphore.Wait();
                action();
            }
            finally
            {
                callbackSemaphore.Release();
            }
        }

        /// <summary>
        /// Requests a normal close and blocks the calling thread for at most 500 milliseconds. Any
        /// error, including a timeout, is only logged.
        /// </summary>
        private void Close()
        {
            try
            {
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
                {
                    ws_native.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "", timeoutCts.Token).LogExceptions().GetAwaiter().GetResult();
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Error on close socket", ex, nameof(Close));
            }
        }
    }
}
