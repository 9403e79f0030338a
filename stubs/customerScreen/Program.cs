// Stand-in for the customer display app (customerScreen.exe) that the customer screen plug-in (005) launches:
// it connects to the plug-in's SignalR hub at --url, subscribes, prints every message it receives and writes the
// same lines to --logPath. Asked for a screenshot, it posts a blank PNG of its screen to api/Screenshot/Save.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CustomerScreen
{
    public static class Program
    {
        private const int Width = 320, Height = 240;
        private static string logPath;

        public static int Main(string[] args)
        {
            string Arg(string name) => args.Where(x => x.StartsWith("--" + name + "=")).Select(x => x.Substring(name.Length + 3).Trim('"')).FirstOrDefault();
            var url = Arg("url") ?? "http://localhost:9150";
            logPath = Arg("logPath");
            Print($"customerScreen started: url={url} allowSingleDisplay={Arg("allowSingleDisplay")} displayNumber={Arg("displayNumber")}");

            var connection = new HubConnectionBuilder().WithUrl(url.TrimEnd('/') + "/api/hubs/customerScreen").Build();
            foreach (var name in new[] { "CustomerScreenUpdated", "ShowUserPoints", "HideUserPoints", "ShowCustomerScreenLicenseNotification" })
                connection.On<JToken>(name, x => Print($"{name} {x.ToString(Formatting.None)}"));
            connection.On<JToken, bool>("TerminalSettingsUpdated", (x, force) => Print($"TerminalSettingsUpdated force={force} {x.ToString(Formatting.None)}"));
            connection.On<string, JToken>("ShowQr", (type, x) => Print($"ShowQr {type} {x.ToString(Formatting.None)}"));
            connection.On<string, JToken>("HideQr", (type, x) => Print($"HideQr {type} {x.ToString(Formatting.None)}"));
            connection.On("HideCustomerScreenLicenseNotification", () => Print("HideCustomerScreenLicenseNotification"));
            connection.On<string>("GetScreenshot", id =>
            {
                Print($"GetScreenshot {id}");
                SendScreenshot(url, id);
            });
            connection.Closed += ex =>
            {
                Print($"connection closed {ex?.Message}");
                Environment.Exit(1);
                return null;
            };

            connection.StartAsync().GetAwaiter().GetResult();
            connection.InvokeAsync("Subscribe").GetAwaiter().GetResult();
            Print("Subscribed");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void SendScreenshot(string url, string id)
        {
            using (var bitmap = new Bitmap(Width, Height))
            using (var stream = new MemoryStream())
            using (var client = new HttpClient())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.White);
                bitmap.Save(stream, ImageFormat.Png);
                var body = JsonConvert.SerializeObject(new { screenshotId = id, screenshot = Convert.ToBase64String(stream.ToArray()), resolution = $"{Width}x{Height}" });
                var response = client.PostAsync(url.TrimEnd('/') + "/api/Screenshot/Save", new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                Print($"screenshot posted: {(int)response.StatusCode}");
            }
        }

        private static void Print(string line)
        {
            line = $"[customerScreen] {line}";
            lock (typeof(Program))
            {
                Console.WriteLine(line);
                if (!string.IsNullOrEmpty(logPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                    File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
                }
            }
        }
    }
}
