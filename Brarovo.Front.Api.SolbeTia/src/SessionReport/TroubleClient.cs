/*
 * Sends a plugin trouble report to the payment service with PUT, building the URL from the base
 * class's server address and a fixed relative path. Null properties are dropped from the compact
 * JSON body, so only the fields that are set reach the service.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.Plugins.Common.Http;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.SolbeTia.Troubles.Models;

namespace Brarovo.Front.Api.SolbeTia.SessionReport
{
    public class TroubleClient : PaymentServiceClient
    {
        private readonly string relativePath = @"api/trouble/plugin";
        
        public TroubleClient(IPaymentServiceAddressProvider serverAddressProvider)
            : base(serverAddressProvider, "Trouble", true, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None })
        { }
        
        public void SendTrouble(AddPluginTroubleRequest request)
        {
            // The response text is discarded; any failure from Put reaches the caller as an
            // exception.
            Put(UrlHelper.CombineUrl(serverAddress, relativePath), out string _, request);
        }
    }
}
