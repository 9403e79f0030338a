using System;
using System.IO;
using System.Net;
using Brarovo.Front.Api;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Stub;
using FrontHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Tests
{
    public class CloudApiClientTests
    {
        private static Host NewHost() => new Host(new StringReader(""), new StringWriter(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));

        [Fact]
        public void CallsGoThroughTheConnectorAndReturnItsAnswer()
        {
            var host = NewHost();
            host.Cloud.Connect();
            host.Cloud.SetAnswer("BraratroWeb/api/config", 200, "{\"state\":\"success\"}");
            host.Cloud.SetAnswer("DigitalSignage/GetTerminalSettings", 200, "{\"revision\":7}");
            var client = new CloudApiClient();

            Assert.Equal("success", (string)client.CallWeb<object, JObject>("/api/config", new { configurationId = 5 })["state"]);
            Assert.Equal(7, (int)client.Call<object, JObject>("DigitalSignage/GetTerminalSettings")["revision"]);
            using (var reader = new StreamReader(client.CallWebAndGetStream("api/config", new object())))
                Assert.Equal("{\"state\":\"success\"}", reader.ReadToEnd());
            Assert.Equal(("BraratroWeb/api/config", "{\"configurationId\":5}"), host.Cloud.Posted[0]);
            Assert.Equal("DigitalSignage/GetTerminalSettings", host.Cloud.Posted[1].Route);
        }

        [Fact]
        public void ErrorAnswersSurfaceAsTheirExceptions()
        {
            var host = NewHost();
            host.Cloud.Connect();
            host.Cloud.SetAnswer("BraratroWeb/api/down", 503, "maintenance");
            var client = new CloudApiClient();

            var http = Assert.Throws<HttpUnsuccessfulStatusCodeException>(() => client.CallWeb("api/down"));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, http.StatusCode);
            Assert.Equal("maintenance", http.ResponseBody);

            host.Restaurant.InvokeExternalNotification("CloudApiConnectionStatus", "Inactive");
            Assert.Throws<ConnectionNotInitializedException>(() => client.CallWeb("api/down"));
        }

        [Fact]
        public void FallsBackToModuleZeroAndFailsWithoutConnector()
        {
            var restaurant = Restaurant.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "restaurant.json"));
            PluginContext.Initialize(restaurant, NewHost(), null);
            var client = new CloudApiClient();
            var reason = Assert.Throws<ExternalOperationCallingException>(() => client.CallWeb("api/any")).Reason;
            Assert.Equal(ExternalOperationCallingExceptionReason.OperationNotRegistered, reason);

            restaurant.CurrentModuleId = 0;
            restaurant.RegisterExternalOperation<Request, Response>("CloudApiOut", "CloudApiCall", x => new Response("{\"route\":\"" + x.request.Route + "\"}"));
            Assert.Equal("BraratroWeb/api/any", (string)client.CallWeb<object, JObject>("api/any", null)["route"]);
        }

        [Fact]
        public void RegisteredOperationsReceivePushedCommandsUntilDisposed()
        {
            var host = NewHost();
            var factory = new EchoServiceFactory();
            using (var context = new CloudContext())
            {
                context.Register(factory);
                host.Restaurant.CallExternalOperation<string, string>(0, "CloudApiIn", "EchoService_Echo", "{\"text\":\"hello\"}");
                Assert.Equal("hello", factory.Service.Received);
            }
            Assert.Throws<ExternalOperationCallingException>(() =>
                host.Restaurant.CallExternalOperation<string, string>(0, "CloudApiIn", "EchoService_Echo", "{}"));
        }

        public class EchoRequest
        {
            public string Text { get; set; }
        }

        public class EchoService
        {
            public string Received;

            [CloudOperation]
            public void Echo(EchoRequest request) => Received = request.Text;
        }

        public class EchoServiceFactory : ICloudServiceFactory
        {
            public EchoService Service { get; } = new EchoService();

            public T CreateService<T>() => (T)(object)Service;
        }
    }
}
