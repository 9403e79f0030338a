using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>
    /// A test of 005's jobs. The plug-in's assembly holds WPF types; where WPF can't be loaded (Mono) reading the
    /// assembly's types fails, so MVC and the cloud registration can't start and these tests are skipped there.
    /// </summary>
    public sealed class DigitalSignageFactAttribute : FactAttribute
    {
        public DigitalSignageFactAttribute()
        {
            if (Type.GetType("System.Windows.Window, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") == null)
                Skip = "WPF (PresentationFramework) can't be loaded here, so the plug-in's web host can't start (README, 005)";
        }
    }

    /// <summary>
    /// One run of FrontHost with 005, the servers stand-in and the customer screen stand-in, each on a free port:
    /// the settings timer after a second, HTTP calls and a hub client while it runs, then cloud commands and the menu.
    /// </summary>
    public sealed class DigitalSignageSession : IDisposable
    {
        public DigitalSignageSession()
        {
            if (new DigitalSignageFactAttribute().Skip != null)
                return;
            var directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            var servers = FrontHostRun.StartServers(out var serversPort);
            try
            {
                Data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DigitalSignage." + Guid.NewGuid())).FullName;
                File.Copy(Path.Combine(directory, "data/restaurant.json"), Path.Combine(Data, "restaurant.json"));
                File.WriteAllText(Path.Combine(Data, "cloud.json"), File.ReadAllText(Path.Combine(directory, "data/cloud.json")).Replace("127.0.0.1:7080", "127.0.0.1:" + serversPort));
                Url = $"http://127.0.0.1:{FrontHostRun.FreePort()}";
                Welcome = $"http://127.0.0.1:{serversPort}/digital-signage/files/welcome.png";
                Configs = Directory.CreateDirectory(Path.Combine(Data, "Configs", "Brarovo.Front.Api.DigitalSignage")).FullName;
                File.WriteAllText(Path.Combine(Configs, "appsettings.json"),
                    $"{{'AppSettings':{{'ServiceAddress':'{Url}','DefaultCallTimeout':'00:00:01','CsImagesBaseUrl':'http://127.0.0.1:{serversPort}/digital-signage'}}}}".Replace('\'', '"'));

                var calls = Task.Run(Calls);
                Output = FrontHostRun.RunWith("Brarovo.Front.Api.DigitalSignage.dll", "--data", Data,
                    "sleep 12000",
                    "cloud CustomerScreenWebApi_RequestScreenshot {\"pluginScreenshotId\":\"s1\"}",
                    "sleep 3000",
                    "answer DigitalSignage/GetTerminalSettings 200 {\"revision\":2,\"data\":{\"license\":{\"state\":\"expired\"},\"theme\":{\"pro\":true}},\"resources\":[],\"files\":{}}",
                    "cloud CustomerScreenWebApi_RequestUpdate {}",
                    "sleep 1000",
                    "press Экран покупателя", "1",
                    "press Экран покупателя", "2",
                    "press Экран покупателя", "3",
                    "sleep 3000",
                    "state");
                calls.Wait(TimeSpan.FromSeconds(30));
            }
            finally
            {
                servers.Kill();
                servers.Dispose();
            }
        }

        public string Data { get; }
        public string Configs { get; }
        public string Url { get; }
        /// <summary>A resource the cloud's terminal settings name.</summary>
        public string Welcome { get; }
        public string Output { get; }
        public List<string> Http { get; } = new List<string>();
        public List<string> Hub { get; } = new List<string>();

        /// <summary>Once the web host answers and the first syncs have run: the HTTP endpoints, then a hub client.</summary>
        private async Task Calls()
        {
            using (var client = new HttpClient())
            {
                for (var i = 0; i < 100; i++)
                    try { await client.GetStringAsync(Url + "/api/Terminal/Info"); break; }
                    catch (HttpRequestException) { await Task.Delay(300); }
                await Task.Delay(7000);

                async Task Send(string what, Func<Task<HttpResponseMessage>> call)
                {
                    var response = await call();
                    var text = $"{what} {(int)response.StatusCode} {response.Content.Headers.ContentType?.MediaType} {response.Headers.CacheControl} {await response.Content.ReadAsStringAsync()}";
                    lock (Http) Http.Add(text);
                }
                Task Post(string path, string json) => Send("POST " + path, () => client.PostAsync(Url + path, new StringContent(json.Replace('\'', '"'), Encoding.UTF8, "application/json")));
                Task Get(string path) => Send("GET " + path, () => client.GetAsync(Url + path));

                await Get("/");
                await Get("/api");
                await Get("/api/Terminal/Info");
                await Post("/api/ClientLogger/Log", "{'level':'error','data':{'screen':'main'}}");
                await Post("/api/Qr/Show", "{'qrType':'pay','parameters':{'url':'q1'}}");
                await Post("/api/Qr/Hide", "{'qrType':'pay'}");
                await Post("/api/UserPoint/Show", "{'parameters':{'points':5}}");
                await Post("/api/UserPoint/Hide", "{'parameters':{}}");
                await Get("/api/Resources/GetResourceById?resourceId=" + WebUtility.UrlEncode(Welcome));
                await Get("/api/Resources/GetResourceById?resourceId=none.png");
                await Get("/api/Resources/GetDefaultImage");
                await Post("/api/Screenshot/Save", "{'screenshotId':'s0','resolution':'1x1'}");
            }

            var connection = new HubConnectionBuilder().WithUrl(Url + "/api/hubs/customerScreen").Build();
            connection.On<JToken>("CustomerScreenUpdated", x => { lock (Hub) Hub.Add("CustomerScreenUpdated " + x.ToString(Newtonsoft.Json.Formatting.None)); });
            connection.On<JToken, bool>("TerminalSettingsUpdated", (x, force) => { lock (Hub) Hub.Add("TerminalSettingsUpdated " + x.ToString(Newtonsoft.Json.Formatting.None)); });
            await connection.StartAsync();
            await connection.InvokeAsync("Subscribe");
            await connection.InvokeAsync("ForceUpdate");
            await Task.Delay(500);
            await connection.DisposeAsync();
        }

        public void Dispose()
        {
            if (Data != null)
                Directory.Delete(Data, true);
        }
    }

    public class DigitalSignageTests : IClassFixture<DigitalSignageSession>
    {
        private readonly DigitalSignageSession session;

        public DigitalSignageTests(DigitalSignageSession session) => this.session = session;

        private string Output => session.Output;

        private string HttpCall(string call) => session.Http.Single(x => x.StartsWith(call + " "));

        [DigitalSignageFact]
        public void StartServesTheHubAndLaunchesTheScreen()
        {
            Assert.Contains("Web.api host successfully started.", Output);
            Assert.Contains("external operation: 21031801 CloudApiIn CustomerScreenWebApi_RequestScreenshot", Output);
            Assert.Matches(new Regex("GET / 200 text/html .*no-cache.*Customer screen", RegexOptions.Singleline), HttpCall("GET /"));
            Assert.Contains($"--url=\"{session.Url}\" --allowSingleDisplay=False", Output);
            Assert.Contains("[customerScreen] Subscribed", Output);
            Assert.True(File.Exists(Path.Combine(session.Data, "DataStorage/Brarovo.Front.Api.DigitalSignage/data.json")));
            Assert.Contains("[info] Next archive:", Output);
        }

        [DigitalSignageFact]
        public void HttpEndpointsReachTheScreens()
        {
            Assert.Contains("\"api/Screenshot/Save\"", HttpCall("GET /api"));
            Assert.Contains("\"version\": \"1.0.0.0\"", HttpCall("GET /api/Terminal/Info"));
            Assert.StartsWith("POST /api/ClientLogger/Log 200", HttpCall("POST /api/ClientLogger/Log"));
            Assert.Contains("\"screen\"", File.ReadAllText(Path.Combine(session.Data, "Logs/customerClient.log")));
            Assert.Contains("[customerScreen] ShowQr pay {\"url\":\"q1\"}", Output);
            Assert.Contains("[customerScreen] HideQr pay", Output);
            Assert.Contains("[customerScreen] ShowUserPoints {\"points\":5}", Output);
            Assert.Contains("[customerScreen] HideUserPoints {}", Output);
            Assert.StartsWith("GET /api/Resources/GetResourceById?resourceId=" + WebUtility.UrlEncode(session.Welcome) + " 200 image/png", session.Http.Single(x => x.Contains("welcome.png")));
            Assert.StartsWith("GET /api/Resources/GetResourceById?resourceId=none.png 404", HttpCall("GET /api/Resources/GetResourceById?resourceId=none.png"));
            Assert.StartsWith("GET /api/Resources/GetDefaultImage 200 image/jpeg", HttpCall("GET /api/Resources/GetDefaultImage"));
            Assert.StartsWith("POST /api/Screenshot/Save 400", HttpCall("POST /api/Screenshot/Save"));
        }

        [DigitalSignageFact]
        public void HubSubscribeSendsSettingsAndScreenAndForceUpdateResends()
        {
            Assert.StartsWith("TerminalSettingsUpdated {\"revision\":1,", session.Hub[0]);
            Assert.StartsWith("CustomerScreenUpdated {", session.Hub[1]);
            Assert.Contains("\"forceUpdate\":true", session.Hub[2]);
        }

        [DigitalSignageFact]
        public void SettingsSyncAppliesNewRevisionsCachesResourcesAndImagesWithProOnly()
        {
            Assert.Contains("[customerScreen] TerminalSettingsUpdated force=False {\"revision\":1,", Output);
            var storage = Path.Combine(session.Data, "DataStorage/Brarovo.Front.Api.DigitalSignage");
            Assert.True(File.Exists(Path.Combine(storage, "digital-signage_files_welcome.png")));
            Assert.True(File.Exists(Path.Combine(storage, "images/digital-signage_files_images_burger.jpg")));
            Assert.Single(Regex.Matches(Output, "cloud: BraratroWeb/api/internal/digital-signage/menu/plugin-images").Cast<Match>());
            Assert.Contains("[customerScreen] TerminalSettingsUpdated force=True {\"revision\":2,", Output);
            Assert.Contains("[customerScreen] ShowCustomerScreenLicenseNotification", Output);
            Assert.Contains("[warning message] Экран покупателя: Настройки экрана покупателя актуальны", Output);
        }

        [DigitalSignageFact]
        public void CloudCommandsUpdateSettingsAndTakeAScreenshot()
        {
            Assert.Contains("[customerScreen] GetScreenshot s1", Output);
            var posted = Regex.Match(Output, "cloud: BraratroWeb/api/internal/digital-signage/plugin-screenshots (.*)").Groups[1].Value;
            Assert.Equal("s1", (string)JObject.Parse(posted)["id"]);
            Assert.Matches("^http://127.0.0.1:\\d+/digital-signage/files/plugin/s1/.*\\.png$", (string)JObject.Parse(posted)["screenshotUrl"]);
            Assert.Contains("[info] CustomerScreenWebApi.RequestUpdate result: Applied", Output);
        }

        [DigitalSignageFact]
        public void MenuRotatesAndStartsTheScreen()
        {
            var menu = Output.Split(new[] { "> press " }, StringSplitOptions.None).Skip(1).ToArray();
            Assert.DoesNotContain("Получить изображения", menu[0]);
            Assert.Contains("\"ScreenRotation\": 1", File.ReadAllText(Path.Combine(session.Configs, "appsettings.json")));
            Assert.Contains("[customerScreen] CustomerScreenUpdated {\"order\":null,\"isPaymentScreen\":false,\"isCompletedScreen\":false,\"isClosedTillScreen\":true,\"screenRotation\":1", menu[1]);
            Assert.Contains("3. Запустить", menu[2]);
            Assert.Equal(2, Regex.Matches(Output, Regex.Escape("[customerScreen] Subscribed")).Count);
        }
    }
}
