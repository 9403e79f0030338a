/*
 * Uploads a shift report with a PUT to api/sessionReport/plugin under the service address. The
 * status code and any reply are discarded.
 */
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.SolbeTia.SessionReport.Models;
using Brarovo.Front.Api.Plugins.Common.Http;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.SolbeTia.SessionReport
{
    public class SessionReportClient : PaymentServiceClient
    {
        private readonly string relativePath = @"api/sessionReport/plugin";

        /// <summary>
        /// Null fields are left out of the body. Of the clients shown, only this one turns on debug
        /// logging.
        /// </summary>
        public SessionReportClient(IPaymentServiceAddressProvider serviceAddressProvider)
	        : base(serviceAddressProvider, "SessionReport", debugLog: true,
                    serializerSettings: new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None })
        {
        }

	    public void SendReport(SessionReportRequest request)
		    => Put(UrlHelper.CombineUrl(serverAddress, relativePath), out _, request);
    }
}
