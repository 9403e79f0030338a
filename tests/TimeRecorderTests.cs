using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>Starts the time-recorder stand-in (stubs/Servers) on a free port, with a copy of 007's config pointing at it.</summary>
    public sealed class TimeRecorderDevice : IDisposable
    {
        private readonly Process server;
        private readonly string url;

        public TimeRecorderDevice()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            server = FrontHostRun.StartServers(out var port);
            url = $"http://127.0.0.1:{port}/td10xml";
            Config = Path.Combine(Path.GetTempPath(), $"TimeRecorderPlugin.{port}.config");
            File.WriteAllText(Config, File.ReadAllText(Path.Combine(directory, "data/TimeRecorderPlugin.config")).Replace("http://127.0.0.1:7080/td10xml", url));
        }

        public string Config { get; }

        /// <summary>Sends one command to the device and returns its reply.</summary>
        public XElement Send(string command)
        {
            var request = WebRequest.Create(url);
            request.Method = "TD10";
            var body = Encoding.UTF8.GetBytes($"<TD10Request><Command>{command}</Command></TD10Request>");
            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return XElement.Parse(reader.ReadToEnd());
        }

        public void Dispose()
        {
            server.Kill();
            server.Dispose();
            File.Delete(Config);
        }
    }

    public class TimeRecorderTests : IClassFixture<TimeRecorderDevice>
    {
        private const string Status = "cloud: BraratroWeb/api/internal/attendance/time-recorder/set-status ";
        private readonly TimeRecorderDevice device;

        public TimeRecorderTests(TimeRecorderDevice device) => this.device = device;

        /// <summary>Runs FrontHost with 007; a line in braces is a cloud command, ' stands for ".</summary>
        private string Run(params string[] lines) => FrontHostRun.Run("Brarovo.Front.Api.TimeRecorderPlugin.dll", device.Config,
            lines.Select(x => (x.StartsWith("{") ? "cloud CloudService_TimeRecorder " + x : x).Replace('\'', '"'))
                .Concat(new[] { "sleep 1000", "state" }).ToArray());

        private static string Posted(string json) => Status + json.Replace('\'', '"');

        /// <summary>The set-status posts that begin with the given JSON.</summary>
        private static string[] Posts(string output, string json) => output.Split('\n').Where(x => x.StartsWith(Posted(json))).ToArray();

        /// <summary>Text with every non-ASCII character as '?', as the output shows it without a UTF-8 locale.</summary>
        private static string Ascii(string text) => Regex.Replace(text, @"[^\x00-\x7F]", "?");

        /// <summary>The TD10 commands the plug-in sent, in order.</summary>
        private static string[] Sent(string output) =>
            Regex.Matches(output, @"Request \S+ =>\s*<TD10Request>\s*<Command>(\w+)<").Cast<Match>().Select(x => x.Groups[1].Value).ToArray();

        private DateTime Clock()
        {
            var reply = device.Send("GetDate");
            int Read(string element, string name) => (int)reply.Element(element).Element(name);
            return new DateTime(Read("Date", "Year"), Read("Date", "Month"), Read("Date", "Day"), Read("Time", "Hour"), Read("Time", "Minute"), Read("Time", "Second"));
        }

        [Fact]
        public void StartRegistersOnAliveAndDisposesOnInactive()
        {
            var output = Run("state", "notify CloudApiConnectionStatus Inactive").Split(new[] { "> notify" }, StringSplitOptions.None);
            Assert.Contains(Ascii("[notification message] TimeRecorder: Плагин TimeRecorder запущен."), Ascii(output[0]));
            Assert.Contains("cloud: BraratroWeb/api/internal/attendance/time-recorder/handshake {}", output[0]);
            Assert.Contains("external operation: 21053809 CloudApiIn CloudService_TimeRecorder", output[0]);
            Assert.DoesNotContain("CloudService_TimeRecorder", output[1]);
        }

        [Fact]
        public void SetDateSetsTheDeviceClock()
        {
            Assert.Contains(Posted("{'requestId':'d1','status':'OK','message':'setdate','data':[]}"),
                Run("{'requestId':'d1','command':'setdate','data':{'date':{'year':'2024','month':'5','day':'17'},'time':{'hour':'9','minute':'30','second':'15'}}}"));
            Assert.InRange(Clock(), new DateTime(2024, 5, 17, 9, 30, 15), new DateTime(2024, 5, 17, 9, 31, 15));

            Assert.Contains(Posted("{'requestId':'d2','status':'OK','message':'setdate','data':[]}"), Run("{'requestId':'d2','command':'setdate'}"));
            Assert.InRange(Clock(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void PunchesAreAddedDeletedAndReadInPages()
        {
            var punches = string.Join(",", Enumerable.Range(1, 4).Select(i => $"{{'subRequestId':'a{i}','uniqueId':'0','cardNo':'{i}','state':'StampIn','in':'2024-05-17T09:0{i}:00'}}"));
            var output = Run("{'requestId':'p0','command':'deleteallpunches'}", $"{{'requestId':'p1','command':'addpunches','data':[{punches}]}}",
                "{'requestId':'p2','command':'deletepunches','data':[{'subRequestId':'x','uniqueId':'2'}]}", "{'requestId':'p3','command':'readallpunches'}");
            Assert.Contains(Posted("{'requestId':'p0','status':'OK','message':'deleteallpunches','data':[]}"), output);
            Assert.Equal(4, Posts(output, "{'requestId':'p1','status':'OK','message':'addpunches'").Length);
            Assert.Contains(Posted("{'requestId':'p2','status':'OK','message':'deletepunches','data':'x'}"), output);
            var read = Posts(output, "{'requestId':'p3','status':'OK','message':'readallpunches'").Single();
            Assert.Equal(new[] { "1", "3", "4" }, Regex.Matches(read, "\"uniqueId\":(\\d+)").Cast<Match>().Select(x => x.Groups[1].Value));
            Assert.Contains("GetNextActualPunches", Sent(output));
        }

        [Fact]
        public void EmployeesAreAddedDeletedAndReadInPages()
        {
            var employees = string.Join(",", Enumerable.Range(7, 4).Select(i => $"{{'subRequestId':'a{i}','cardId':'{i}','name':'N{i}'}}"));
            var output = Run("{'requestId':'e0','command':'deleteallemployees'}", $"{{'requestId':'e1','command':'addemployees','data':[{employees}]}}",
                "{'requestId':'e2','command':'deleteemployees','data':[{'subRequestId':'x','cardId':'8'}]}", "{'requestId':'e3','command':'readallemployees'}");
            Assert.Contains(Posted("{'requestId':'e0','status':'OK','message':'deleteallemployees','data':[]}"), output);
            Assert.Equal(4, Posts(output, "{'requestId':'e1','status':'OK','message':'addemployees'").Length);
            Assert.Contains(Posted("{'requestId':'e2','status':'OK','message':'deleteemployees','data':'x'}"), output);
            var read = Posts(output, "{'requestId':'e3','status':'OK','message':'readallemployees'").Single();
            Assert.Equal(new[] { "N7", "N9", "N10" }, Regex.Matches(read, "\"name\":\"(\\w+)\"").Cast<Match>().Select(x => x.Groups[1].Value));
            Assert.Contains("ReadNextEmployee", Sent(output));
        }

        [Fact]
        public void EachCommandLocksTheDeviceAndPostsItsStatus()
        {
            var output = Run("{'requestId':'l1','command':'deleteallpunches'}");
            Assert.Equal(new[] { "Lock", "DeleteAllPunches", "Unlock" }, Sent(output));
            Assert.Contains(Posted("{'requestId':'l1','status':'OK','message':'deleteallpunches','data':[]}"), output);
            Assert.Equal("Unlocked", (string)device.Send("GetDate").Element("State").Element("Locked"));
        }

        [Fact]
        public void ErrorsArePostedAndBadCardsRefused()
        {
            var output = Run("{'requestId':'x1','command':'nonsense'}",
                "{'requestId':'x2','command':'setdate','data':{'date':{'year':'2024','month':'13','day':'1'},'time':{'hour':'9','minute':'0'}}}",
                "{'requestId':'x3','command':'addpunches','data':[{'subRequestId':'c1','uniqueId':'0','cardNo':'1000','state':'StampIn','in':'2024-05-17T09:00:00'}]}",
                "{'requestId':'x4','command':'addemployees','data':[{'subRequestId':'c2','cardId':'0','name':'Zero'}]}");
            Assert.Contains(Posted("{'requestId':'x1','status':'Error on parsing','message':'Could not convert"), output);
            Assert.Contains(Ascii(Posted("{'requestId':'x2','status':'ERROR','message':'Часы : 4 Неверные данные','data':null}")), Ascii(output));
            Assert.Contains("[error] Worker.AddPunches (x3) :: (c1)", output);
            Assert.Contains("[error] Worker.AddEmployees (x4) :: (c2)", output);
            Assert.Empty(Posts(output, "{'requestId':'x3'").Concat(Posts(output, "{'requestId':'x4'")));
            Assert.Empty(Sent(output).Intersect(new[] { "AddPunch", "SetEmployee" }));
        }
    }
}
