using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>004 CloseFiscalSessionPlugin, each job run from FrontHost on typed input.</summary>
    public class CloseFiscalSessionTests
    {
        private const string Dll = "Brarovo.Front.Api.CloseFiscalSessionPlugin.dll";
        private const string Anna = "0e4d1c2a-0000-4000-8000-000000000041", Vera = "0e4d1c2a-0000-4000-8000-000000000043";
        private const string SetStatus = "cloud: BraratroWeb/api/internal/business-day/front-terminal/set-status ";
        private static readonly string[] Open = { "press OpenSession", "1", "1111" }, Close = { "press CloseSession", "1", "1111" };

        private static string Run(string settings, params string[] lines) => FrontHostRun.Run(Dll, settings == null ? null : Config(settings), lines);

        private static string[] L(params object[] parts) => parts.SelectMany(x => x as string[] ?? new[] { (string)x }).ToArray();

        /// <summary>A .config file with the plug-in's settings, "name=value;name=value".</summary>
        private static string Config(string settings)
        {
            const string s = "Brarovo.Front.Api.CloseFiscalSessionPlugin.Properties.Settings";
            var path = Path.GetTempFileName();
            File.WriteAllText(path, $"<configuration><configSections><sectionGroup name=\"applicationSettings\" type=\"System.Configuration.ApplicationSettingsGroup, System\">"
                + $"<section name=\"{s}\" type=\"System.Configuration.ClientSettingsSection, System\" /></sectionGroup></configSections><applicationSettings><{s}>"
                + string.Concat(settings.Split(';').Select(x => x.Split('=')).Select(x => $"<setting name=\"{x[0]}\" serializeAs=\"String\"><value>{x[1]}</value></setting>"))
                + $"</{s}></applicationSettings></configuration>");
            return path;
        }

        private static int Count(string output, string text) => output.Split('\n').Count(x => x.Contains(text));

        [Fact]
        public void StartChecksSettingAndPointOfSaleRegistersAndHandshakes()
        {
            var output = Run(null, "buttons", "sleep 500", "state");
            Assert.Equal(new[] { "plugins: OpenSession", "plugins: ResetOrderCounter", "plugins: CloseSession", "service: OpenSession", "service: CloseSession" },
                output.Split('\n').Where(x => x.StartsWith("plugins: ") || x.StartsWith("service: ")));
            Assert.Contains("external operation: 21070118 Brarovo.Front.Api.CloseFiscalSessionPlugin GetFiscalState", output);
            Assert.Contains("cloud: BraratroWeb/api/internal/business-day/front-terminal/handshake {\"kiosk\":false,\"terminalName\":\"Hall\",\"terminalId\":\"0e4d1c2a-0000-4000-8000-000000000031\"}", output);
            Assert.DoesNotContain("[shutdown]", output);

            // The messages are Russian; the output's encoding follows the locale, so only the shutdown is checked.
            Assert.Contains("[shutdown] ", Run("is_enabled=False", "quit"));
            output = Run("is_enabled=False", "buttons", "sleep 500", "state");
            Assert.DoesNotContain("plugins: ", output);
            Assert.DoesNotContain("GetFiscalState", output);
            Assert.DoesNotContain("handshake", output);

            var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(data, "restaurant.json"), "{}");
            output = FrontHostRun.RunWith(Dll, "--data", data, "state");
            Assert.Contains("[shutdown] ", output);
            Assert.DoesNotContain("GetFiscalState", output);
        }

        [Fact]
        public void OpenSessionOpensRegisterReportsAndInKioskModeOpensPersonalAndCafeSessions()
        {
            var output = Run(null, L(Open, "sleep 500", "state"));
            Assert.Contains("cash register Fiscal register 1: session open", output);
            Assert.Contains(SetStatus + "{\"type\":\"open\",\"status\":\"success\",\"errorMessage\":\"Session of Fiscal register 1 opened\"", output);
            Assert.Contains("notification: Brarovo.Front.Api.CloseFiscalSessionPlugin.FiscalState {\"type\":\"open\",\"status\":\"success\"", output);
            Assert.Contains("cafe session: closed", output);

            // Boris's PIN opens the register but not the cafe session: the retry goes on with the pin setting (Anna).
            output = Run("kiosk=True;pin=1111;tries_interval=00:00:00.1", "press OpenSession", "1", "2222", "state");
            Assert.Contains("[info] Changing user to default pin", output);
            Assert.Contains("cafe session: open", output);
            Assert.Contains("user Anna Manager: personal session open", output);
            Assert.Equal(2, Count(output, SetStatus + "{\"type\":\"open\",\"status\":\"success\""));
        }

        [Fact]
        public void CloseSessionDoesZReportResetsCounterAndCallsOtherPluginsUnlessSwitchedOff()
        {
            var output = Run(null, L(Open, Close, "sleep 500", "state"));
            Assert.Contains("cash register Fiscal register 1: session closed, Z reports 1", output);
            Assert.Contains("order counter: 0", output);
            Assert.Contains(SetStatus + "{\"type\":\"close\",\"status\":\"success\",\"errorMessage\":\"Z report 1 of Fiscal register 1 done\"", output);
            Assert.Contains("External operation Brarovo.Front.Api.SberbankPlugin.CloseSession of module 21030118 is not registered", output);
            Assert.Contains("External operation Brarovo.Front.Api.TimeRecorderTd10Plugin.FiscalState of module 21053809 is not registered", output);
            Assert.Contains("External operation Brarovo.Front.Api.SelnoviaPlugin.FiscalState of module 21016318 is not registered", output);
            Assert.Contains("[error] On terminal Front 2 operation is not registered", output);

            output = Run("send_close_session=False;send_state=False", L(Open, Close, "state"));
            Assert.Contains("Z reports 1", output);
            Assert.DoesNotContain("SberbankPlugin", output);
            Assert.DoesNotContain("FiscalState of module", output);
            Assert.DoesNotContain("On terminal", output);
        }

        [Fact]
        public void ResetOrderCounterButtonResetsOrShowsTheRefusal()
        {
            var output = Run(null, L("press ResetOrderCounter", "state", Open, "press ResetOrderCounter"));
            Assert.Contains("order counter: 0", output);
            Assert.Contains("[error popup] The order counter can't be reset while a cash register session is open", output);
        }

        [Fact]
        public void WindowsServiceMenuOpensAndCloses()
        {
            var output = Run(null, "service OpenSession", "1", "1111", "service CloseSession", "1", "1111", "state");
            Assert.Contains("cash register Fiscal register 1: session closed, Z reports 1", output);
        }

        [Fact]
        public void GetFiscalStateReturnsTheLastSavedState()
        {
            var call = "call Brarovo.Front.Api.CloseFiscalSessionPlugin GetFiscalState";
            var lines = Run(null, L(call, Open, Close, call)).Split('\n').Where(x => x.StartsWith("result: ")).ToList();
            Assert.Equal("result: ", lines[0]);
            Assert.StartsWith("result: {\"type\":\"close\",\"status\":\"success\",\"errorMessage\":\"Z report 1 of Fiscal register 1 done\",\"date\":", lines[1]);
        }

        [Fact]
        public void CloudFiscalOperationTakesPinFromAuthHashElseFromSetting()
        {
            var output = Run("pin=2222",
                $"cloud CloudService_FiscalOperation {{\"type\":\"open\",\"user\":\"{Anna}\"}}",
                $"cloud CloudService_FiscalOperation {{\"type\":\"close\",\"user\":\"{Vera}\"}}", "state");
            Assert.Contains("[info] Hash is empty, using default pin", output);
            Assert.DoesNotContain("Chang pin to default pin", output);
            Assert.Contains("cash register Fiscal register 1: session closed, Z reports 1", output);
            Assert.Contains(SetStatus + "{\"type\":\"open\",\"status\":\"success\"", output);
            Assert.Contains(SetStatus + "{\"type\":\"close\",\"status\":\"success\"", output);
        }

        [Fact]
        public void ErrorsPostErrorStatusAndAlreadyOpenSessionsTakeTheirBranch()
        {
            var output = Run("kiosk=True", L("press OpenSession", "1", "9999", Close, "cafe open 1111", Open, Open, "state"));
            Assert.Contains(SetStatus + "{\"type\":\"open\",\"status\":\"error\",\"errorMessage\":\"Wrong PIN code\"", output);
            Assert.Contains(SetStatus + "{\"type\":\"close\",\"status\":\"error\",\"errorMessage\":\"Session of Fiscal register 1 is not open\"", output);
            // The cafe session is already open: set-status success is posted again and the retries stop.
            Assert.Equal(2, Count(output, SetStatus + "{\"type\":\"open\",\"status\":\"success\""));
            Assert.Equal(1, Count(output, "[info] OpenCafeSession"));
            Assert.Contains(SetStatus + "{\"type\":\"open\",\"status\":\"error\",\"errorMessage\":\"Session of Fiscal register 1 is already open\"", output);
        }

        [Fact]
        public void FailuresReachThePlugInsWhileTheCloudIsDown()
        {
            var output = Run(null, L("answer BraratroWeb/api/internal/business-day/front-terminal/set-status 503 down", "press OpenSession", "1", "9999", "press CloseSession", "1", "9999", "sleep 500", "state"));
            Assert.Contains("notification: Brarovo.Front.Api.CloseFiscalSessionPlugin.FiscalState {\"type\":\"open\",\"status\":\"error\",\"errorMessage\":\"Wrong PIN code\"", output);
            Assert.Contains("notification: Brarovo.Front.Api.CloseFiscalSessionPlugin.FiscalState {\"type\":\"close\",\"status\":\"error\",\"errorMessage\":\"Wrong PIN code\"", output);
        }
    }
}
