/*
 * Sends a finished session report to the payment service with PUT, building the URL from the base
 * class's server address and a fixed relative path. Null properties are left out of the compact
 * JSON body, so unset optional fields are not transmitted at all.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.SessionReport.Models;
using Brarovo.Front.Api.SolbeTia.Setting;

namespace Brarovo.Front.Api.SolbeTia.SessionReport
{
    public class SessionReportClient : PaymentServiceClient
    {
        private readonly string relativePath = @"api/sessionReport/plugin";
        
        public SessionReportClient(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider, "SessionReport", true, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None })
        { }

        public void SendReport(SessionReportRequest request)
        {
            // The response text written to the out parameter is discarded; failures surface as
            // exceptions to the caller, which SessionReportManager catches and logs.
            Put(UrlHelper.CombineUrl(serverAddress, relativePath), out string _, request);
        }
    }
}
