/*
 * Posts a plugin ping request to the payment service's ping endpoint, combining the base class's
 * server address with a fixed relative path. The serializer emits compact JSON without a
 * null-value setting, so omitted fields depend on the model's own attributes.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.Ping.Models;
using Brarovo.Front.Api.SolbeTia.Setting;

namespace Brarovo.Front.Api.SolbeTia.SessionReport
{
    public class PingClient : PaymentServiceClient
    {
        private readonly string relativePath = $@"api/ping/plugin";
        
        /// <summary>
        /// The false flag here differs from the true used by the report and trouble clients; its
        /// meaning lies in PaymentServiceClient.
        /// </summary>
        public PingClient(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider, "Ping", false, new JsonSerializerSettings { Formatting = Formatting.None })
        { }

        public void SendPing(PluginPingRequest request)
        {
            // Any response from Post is not used.
            Post(UrlHelper.CombineUrl(serverAddress, relativePath), request);
        }
    }
}
