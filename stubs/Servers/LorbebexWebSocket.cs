// Stand-in for 001's (SolbeTia) payment service, its websocket side. The plug-in connects to [<prefix>]/ws with
// organizationId, terminalId, crmId and version in the query and a Bearer token whose claims name the same ids
// (its signature is not checked: the key is hidden in the plug-in). The service sends the plug-in each request
// typed on this program's console (one JSON object a line) or posted to it, prints each reply, and takes the
// replies the plug-in could not send as the HTTP callback.
//   WS   /ws?organizationId=&terminalId=&crmId=&version=     (also under a prefix, e.g. /v2/ws)
//   POST /stand-in/lorbebex/requests[?drop=true] {pluginMethod, data, ...}   sends it and answers the reply
//        (id and the plug-in's ids are filled in when missing); drop: the service drops the connection after
//        sending and takes no reply on it
//   GET  /stand-in/lorbebex/socket                           {connected, connections, query}
//   POST /api/operation/plugin/callback                      a reply, with the Bearer token
//   GET  /stand-in/lorbebex/callbacks                        the replies taken as callbacks
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public sealed class LorbebexWebSocket
    {
        private readonly object sync = new object();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        private readonly Dictionary<string, TaskCompletionSource<JsonNode>> waiting = new Dictionary<string, TaskCompletionSource<JsonNode>>();
        private readonly List<JsonNode> callbacks = new List<JsonNode>();
        private WebSocket socket;
        private WebSocket dropped;
        private Dictionary<string, string> query = new Dictionary<string, string>();
        private int connections;

        public void Map(WebApplication app)
        {
            app.UseWebSockets();
            app.Map("/ws", Connect);
            app.Map("/{prefix}/ws", Connect);

            app.MapPost("/stand-in/lorbebex/requests", async (HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                lock (sync)
                    if (socket == null)
                        return Results.Json(new JsonObject { ["error"] = "the plug-in is not connected" }, statusCode: 409);
                var reply = await Send(body, request.Query["drop"] == "true");
                return reply == null ? Results.Json(new JsonObject { ["error"] = "no reply" }, statusCode: 504) : Results.Json(reply);
            });

            app.MapGet("/stand-in/lorbebex/socket", () =>
            {
                lock (sync)
                    return Results.Json(new { connected = socket != null, connections, query });
            });

            app.MapPost("/api/operation/plugin/callback", async (HttpRequest request) =>
            {
                var reply = await JsonNode.ParseAsync(request.Body);
                lock (sync)
                {
                    var error = CheckToken(request, query);
                    if (error != null)
                        return Results.Json(new JsonObject { ["error"] = error }, statusCode: 401);
                    callbacks.Add(reply);
                }
                Console.WriteLine($"Payment websocket: callback {reply.ToJsonString()}");
                Complete(reply);
                return Results.Json(new JsonObject { ["success"] = true });
            });

            app.MapGet("/stand-in/lorbebex/callbacks", () =>
            {
                lock (sync)
                    return Results.Json(new JsonArray(callbacks.ConvertAll(x => x.DeepClone()).ToArray()));
            });

            if (Console.IsInputRedirected || InForeground())
                new Thread(ReadConsole) { IsBackground = true }.Start();
        }

        private async Task Connect(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            var connectQuery = new Dictionary<string, string>();
            foreach (var name in new[] { "organizationId", "terminalId", "crmId", "version" })
                connectQuery[name] = context.Request.Query[name].ToString();
            var error = connectQuery.ContainsValue("") ? "organizationId, terminalId, crmId and version are required" : CheckToken(context.Request, connectQuery);
            if (error != null)
            {
                Console.WriteLine($"Payment websocket: refused ({error})");
                context.Response.StatusCode = 401;
                await context.Response.WriteAsync(error);
                return;
            }
            using var ws = await context.WebSockets.AcceptWebSocketAsync();
            lock (sync)
            {
                socket = ws;
                query = connectQuery;
                connections++;
            }
            Console.WriteLine($"Payment websocket: plug-in connected {context.Request.QueryString}");
            try
            {
                await Receive(ws);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is IOException || ex is OperationCanceledException)
            {
            }
            lock (sync)
                if (socket == ws)
                    socket = null;
            Console.WriteLine("Payment websocket: plug-in disconnected");
        }

        private async Task Receive(WebSocket ws)
        {
            var buffer = new byte[64 * 1024];
            while (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseSent)
            {
                var text = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    text.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                if (ws == dropped)
                    continue;
                var reply = JsonNode.Parse(text.ToArray());
                Console.WriteLine($"Payment websocket: reply {reply?.ToJsonString()}");
                Complete(reply);
            }
        }

        /// <summary>Sends a request to the connected plug-in and waits for its reply, on the socket or by callback.</summary>
        private async Task<JsonNode> Send(JsonNode request, bool drop)
        {
            WebSocket ws;
            var reply = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sync)
            {
                ws = socket ?? throw new InvalidOperationException("the plug-in is not connected");
                request["id"] ??= Guid.NewGuid().ToString();
                foreach (var name in new[] { "organizationId", "terminalId", "crmId" })
                    request[name] ??= query[name];
                waiting[request["id"].ToString()] = reply;
            }
            Console.WriteLine($"Payment websocket: request {request.ToJsonString()}");
            await sending.WaitAsync();
            try
            {
                await ws.SendAsync(Encoding.UTF8.GetBytes(request.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
                if (drop)
                {
                    dropped = ws;
                    await ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "dropped", CancellationToken.None);
                    Console.WriteLine("Payment websocket: connection dropped");
                }
            }
            finally
            {
                sending.Release();
            }
            var answered = await Task.WhenAny(reply.Task, Task.Delay(TimeSpan.FromSeconds(60))) == reply.Task;
            lock (sync)
                waiting.Remove(request["id"].ToString());
            return answered ? reply.Task.Result : null;
        }

        private void Complete(JsonNode reply)
        {
            TaskCompletionSource<JsonNode> waiter = null;
            lock (sync)
                if (reply?["id"] != null)
                    waiting.TryGetValue(reply["id"].ToString(), out waiter);
            waiter?.TrySetResult(reply);
        }

        /// <summary>A Bearer JWT of the payment service (issuer and audience) for these ids, not expired; null when it is.</summary>
        private static string CheckToken(HttpRequest request, Dictionary<string, string> ids)
        {
            var header = request.Headers.Authorization.ToString();
            var parts = header.StartsWith("Bearer ") ? header.Substring(7).Split('.') : new string[0];
            if (parts.Length != 3)
                return "a Bearer token is required";
            JsonNode claims;
            try
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                claims = JsonNode.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException)
            {
                return "the token is not a JWT";
            }
            if (claims?["iss"]?.ToString() != "LorbebexPayment" || claims["aud"]?.ToString() != "LorbebexPayment")
                return "the token is not the payment service's";
            if ((long?)claims["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return "the token has expired";
            foreach (var (claim, name) in new[] { ("organization_id", "organizationId"), ("terminal_id", "terminalId"), ("crm_id", "crmId") })
                if (ids.TryGetValue(name, out var id) && claims[claim]?.ToString() != id)
                    return $"the token's {claim} is not {id}";
            return null;
        }

        /// <summary>Each line typed on the console that holds a JSON object is sent as a request.</summary>
        private void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!line.TrimStart().StartsWith("{"))
                    continue;
                try
                {
                    Send(JsonNode.Parse(line), false).ContinueWith(x => Console.WriteLine($"Payment websocket: {x.Exception.InnerException.Message}"),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (JsonException ex)
                {
                    Console.WriteLine($"Payment websocket: {ex.Message}");
                }
            }
        }

        [DllImport("libc")] private static extern int tcgetpgrp(int fd);
        [DllImport("libc")] private static extern int getpgrp();

        /// <summary>A program started in the background (with &amp;) must not read the terminal: it would be stopped.</summary>
        private static bool InForeground()
        {
            try { return tcgetpgrp(0) == getpgrp(); }
            catch (Exception) { return OperatingSystem.IsWindows(); }
        }
    }
}
