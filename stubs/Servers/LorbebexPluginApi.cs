// Stand-in for the plug-in side of 001's (SolbeTia) payment service: what the plug-in reports (ping, shift report,
// troubles), the remote commands queued for it and their results, the NPK QR of a bill, and the log uploads at the
// url a log request names. It keeps what it gets, and shows it under /stand-in/plugin/.
//   POST /api/ping/plugin                         PUT /api/sessionReport/plugin         PUT /api/trouble/plugin
//   GET  /api/command/plugin?organization_id=&terminal_id=&crm_id=   (hands out the queued commands once)
//   POST /api/command/plugin/result/{commandId} {result, description}
//   POST /api/QR/npk/plugin {id, organizationId, terminalId, crmId, order}   (a one-time code for the unpaid sum)
//   POST|PUT /stand-in/logs/{**id}                (a log upload: multipart "file" or the body)
//   POST /stand-in/plugin/commands {type, parameters}   (queues a command, answers its id)
//   GET  /stand-in/plugin/{ping|sessionReport|trouble|commandResults|qr|logs}
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public sealed class LorbebexPluginApi
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, JsonArray> received = new Dictionary<string, JsonArray>();
        private readonly List<JsonObject> commands = new List<JsonObject>();

        public void Map(WebApplication app)
        {
            app.MapPost("/api/ping/plugin", async (HttpRequest request) => Keep("ping", await Body(request)));
            app.MapPut("/api/sessionReport/plugin", async (HttpRequest request) => Keep("sessionReport", await Body(request)));
            app.MapPut("/api/trouble/plugin", async (HttpRequest request) => Keep("trouble", await Body(request)));

            app.MapGet("/api/command/plugin", () =>
            {
                lock (sync)
                {
                    var queued = new JsonArray(commands.Select(x => (JsonNode)x.DeepClone()).ToArray());
                    commands.Clear();
                    return Results.Json(new JsonObject { ["commands"] = queued });
                }
            });

            app.MapPost("/api/command/plugin/result/{commandId}", async (string commandId, HttpRequest request) =>
            {
                var body = await Body(request);
                body["commandId"] = commandId;
                return Keep("commandResults", body);
            });

            app.MapPost("/api/QR/npk/plugin", async (HttpRequest request) =>
            {
                var body = await Body(request);
                Keep("qr", body);
                var order = body["order"];
                var unPaid = (decimal?)order?["unPaid"] ?? 0;
                if (order?["orderId"] == null || unPaid <= 0)
                    return Results.Json(new JsonObject { ["success"] = false, ["error_code"] = "INVALID_INPUT", ["description"] = "Nothing to pay" });
                var code = $"NPK|{body["crmId"]}|{order["orderId"]}|{unPaid}|{Guid.NewGuid():N}";
                return Results.Json(new JsonObject { ["success"] = true, ["data"] = new JsonObject { ["qr_code"] = code } });
            });

            app.MapMethods("/stand-in/logs/{**id}", new[] { "POST", "PUT" }, async (string id, HttpRequest request) =>
            {
                var upload = new JsonObject { ["method"] = request.Method, ["id"] = id };
                if (request.ContentType?.StartsWith("multipart/") == true)
                {
                    var file = (await request.ReadFormAsync()).Files["file"];
                    using var content = new MemoryStream();
                    await file.CopyToAsync(content);
                    content.Position = 0;
                    using var zip = new ZipArchive(content, ZipArchiveMode.Read);
                    upload["fileName"] = file.FileName;
                    upload["entries"] = new JsonArray(zip.Entries.Select(x => (JsonNode)new JsonObject
                    {
                        ["name"] = x.Name,
                        ["text"] = new StreamReader(x.Open(), Encoding.UTF8).ReadToEnd(),
                    }).ToArray());
                }
                else
                    upload["text"] = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
                return Keep("logs", upload);
            });

            app.MapPost("/stand-in/plugin/commands", async (HttpRequest request) =>
            {
                var body = await Body(request);
                var command = new JsonObject
                {
                    ["commandId"] = Guid.NewGuid().ToString(),
                    ["createdUtcDateTime"] = DateTime.UtcNow.ToString("o"),
                    ["type"] = body["type"]?.ToString(),
                    ["parameters"] = body["parameters"]?.DeepClone() ?? new JsonObject(),
                };
                lock (sync)
                    commands.Add(command);
                return Results.Text(command["commandId"].ToString());
            });

            app.MapGet("/stand-in/plugin/{kind}", (string kind) =>
            {
                lock (sync)
                    return Results.Json(received.TryGetValue(kind, out var list) ? list.DeepClone() : new JsonArray());
            });
        }

        private static async Task<JsonObject> Body(HttpRequest request) => await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();

        private IResult Keep(string kind, JsonObject body)
        {
            lock (sync)
            {
                if (!received.TryGetValue(kind, out var list))
                    received[kind] = list = new JsonArray();
                list.Add(body);
            }
            Console.WriteLine($"Payment service: {kind} {body.ToJsonString()}");
            return Results.Json(new JsonObject { ["success"] = true });
        }
    }
}
