// Stand-in for 001's (SolbeTia) payment service, its REST side, and for the cloud-settings server that tells the
// plug-in the service's websocket address. It issues six-digit connect codes; a code it issued binds the restaurant
// (crm_id) to the service's settings, any other code is refused; the settings of a restaurant it doesn't know are
// answered with ERR_NOT_FOUND. The websocket address is this server's own, until one is set.
//   GET  /api/lorbebex/settings/crm_id?organization_id=&terminal_id=&crm_id=
//   POST /api/lorbebex/connect {organization_id, terminal_id, crmId|crm_id, code}
//   GET  /api/settings/getSettings?crmId=                  (cloud settings: {websocket_server})
//   POST /stand-in/lorbebex/codes                          (issues a code and answers it)
//   PUT  /stand-in/cloud-settings {websocket_server}       (sets the address the cloud settings answer)
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public sealed class LorbebexPaymentService
    {
        private readonly object sync = new object();
        private readonly Random random = new Random();
        private readonly HashSet<string> issuedCodes = new HashSet<string>();
        private readonly Dictionary<string, string> connectedRestaurants = new Dictionary<string, string>();
        private string websocketServer;

        /// <summary>What the service gives a connected restaurant (the fields of the plug-in's LorbebexSettings).</summary>
        private static JsonObject Settings() => new JsonObject
        {
            ["precheck_qr_enabled"] = true,
            ["precheck_qr_type"] = "LINK",
            ["precheck_qr_before_text"] = "",
            ["precheck_qr_after_text"] = "",
            ["fastcheck_payment_wait_timeout"] = 120,
            ["fastcheck_payment_cancel_delay"] = 15,
        };

        public void Map(WebApplication app)
        {
            app.MapGet("/api/lorbebex/settings/crm_id", (HttpRequest request) =>
            {
                string hash;
                lock (sync)
                    if (!connectedRestaurants.TryGetValue(request.Query["crm_id"].ToString(), out hash))
                        return Results.Json(Error("ERR_NOT_FOUND", "Restaurant is not connected"), statusCode: 404);
                return Results.Json(Connected(hash));
            });

            app.MapPost("/api/lorbebex/connect", async (HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                var crmId = (body?["crmId"] ?? body?["crm_id"])?.ToString();
                var code = body?["code"]?.ToString();
                if (string.IsNullOrEmpty(crmId))
                    return Results.Json(Error("ERR_BAD_REQUEST", "crmId is required"), statusCode: 400);
                var hash = Guid.NewGuid().ToString("N");
                lock (sync)
                {
                    // A refused code is a normal reply without data: the plug-in shows its message.
                    if (code == null || !issuedCodes.Remove(code))
                        return Results.Json(Error("ERR_INVALID_CODE", "Неверный код подключения"));
                    connectedRestaurants[crmId] = hash;
                }
                Console.WriteLine($"Payment service: restaurant {crmId} connected with code {code}");
                return Results.Json(Connected(hash));
            });

            app.MapGet("/api/settings/getSettings", (HttpRequest request) =>
            {
                lock (sync)
                    return Results.Json(new JsonObject { ["websocket_server"] = websocketServer ?? $"ws://{request.Host}" });
            });

            app.MapPost("/stand-in/lorbebex/codes", () =>
            {
                string code;
                lock (sync)
                {
                    do code = random.Next(100000, 1000000).ToString();
                    while (!issuedCodes.Add(code));
                }
                Console.WriteLine($"Payment service: connect code {code}");
                return Results.Text(code);
            });

            app.MapPut("/stand-in/cloud-settings", async (HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                lock (sync)
                    websocketServer = body?["websocket_server"]?.ToString();
                return Results.Ok();
            });
        }

        private static JsonObject Connected(string hash) => new JsonObject
        {
            ["data"] = new JsonObject { ["access_token"] = Guid.NewGuid().ToString("N"), ["hash"] = hash, ["settings"] = Settings() },
            ["status"] = "OK",
        };

        private static JsonObject Error(string errorCode, string message) => new JsonObject
        {
            ["status"] = "ERROR",
            ["errorCode"] = errorCode,
            ["message"] = message,
        };
    }
}
