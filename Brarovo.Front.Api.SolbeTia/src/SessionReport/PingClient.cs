/*
 * Sends a plugin ping as a POST to api/ping/plugin under the service address and reads nothing
 * back from the reply.
 */
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.Plugins.Common.Http;
using Brarovo.Front.Api.SolbeTia.Ping.Models;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.SolbeTia.SessionReport
{
    public class PingClient : PaymentServiceClient
    {
        private readonly string relativePath = @"api/ping/plugin";

        /// <summary>
        /// Unlike the QR and report clients, this client keeps null fields in the body, and it
        /// passes no timeout.
        /// </summary>
        public PingClient(IPaymentServiceAddressProvider serviceAddressProvider)
	        : base(serviceAddressProvider, "Ping",
                    serializerSettings: new JsonSerializerSettings { Formatting = Formatting.None })
        {
        }

	    public void SendPing(PluginPingRequest request)
		    => Post(UrlHelper.CombineUrl(serverAddress, relativePath), request);
    }
}
