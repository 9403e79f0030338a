// Stand-in for the cloud connector plug-in: answers CloudApiOut/CloudApiCall (module 21035801) from its own
// state and stubs/data/cloud.json, records what plug-ins post, and publishes CloudApiConnectionStatus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.Stub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    public sealed class CloudConnector
    {
        public const int ModuleId = 21035801;
        private const string StatusNotification = "CloudApiConnectionStatus";
        private readonly Restaurant restaurant;
        private readonly Dictionary<string, (int Status, string Body)> answers = new Dictionary<string, (int, string)>();
        private volatile bool alive;

        public CloudConnector(Restaurant restaurant, string answersPath)
        {
            this.restaurant = restaurant;
            if (File.Exists(answersPath))
                foreach (var answer in JObject.Parse(File.ReadAllText(answersPath)).Properties())
                    SetAnswer(answer.Name, (int)answer.Value["status"], answer.Value["body"].ToString(Formatting.None));
            restaurant.CurrentModuleId = ModuleId;
            restaurant.RegisterExternalOperation<Request, Response>("CloudApiOut", "CloudApiCall", x => Answer(x.request));
            restaurant.GetExternalNotificationSubscription(StatusNotification).Subscribe(x => alive = x == "Alive");
        }

        /// <summary>Route and body of every call the plug-ins made, in order.</summary>
        public List<(string Route, string Body)> Posted { get; } = new List<(string, string)>();

        public void Connect() => restaurant.InvokeExternalNotification(StatusNotification, "Alive");

        public void SetAnswer(string route, int status, string body)
        {
            lock (answers) answers[route] = (status, body);
        }

        private Response Answer(Request request)
        {
            lock (Posted) Posted.Add((request.Route, request.Body == null ? null : JToken.Parse(request.Body).ToString(Formatting.None)));
            if (!alive)
                return new Response(JsonConvert.SerializeObject(new { message = "Cloud connection is not initialized" }),
                    typeof(ConnectionNotInitializedException).AssemblyQualifiedName);

            (int Status, string Body) answer;
            lock (answers)
                if (!answers.TryGetValue(request.Route, out answer))
                    answer = (200, "{}");
            if (answer.Status >= 400)
                return new Response(JsonConvert.SerializeObject(new { responseBody = answer.Body, statusCode = answer.Status }),
                    HttpUnsuccessfulStatusCodeException.ServerClassName);
            return request.ReturnStream
                ? new Response(stream: new MemoryStream(Encoding.UTF8.GetBytes(answer.Body)))
                : new Response(answer.Body);
        }
    }
}
