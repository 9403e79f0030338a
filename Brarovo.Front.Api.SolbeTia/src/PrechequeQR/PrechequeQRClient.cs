/*
 * Posts an NPK pre-cheque QR request to api/QR/npk/plugin under the service address and returns
 * the typed reply together with the HTTP status. Before sending, it logs the URL and the
 * serialized request with the qr_code and phone string values hidden, so the log keeps its keys
 * and structure.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.PrechequeQR.Models;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.Plugins.Common.Http;
using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia.PrechequeQR
{
    public class PrechequeQRClient : PaymentServiceClient
    {
        /// <summary>
        /// Group 1 captures a "qr_code" or "phone" key with its colon, and the match goes on
        /// through the quoted value that follows. For example, "phone": "123" becomes "phone":
        /// "&lt;set&gt;". A value that is not a string, such as null, is left as it is.
        /// </summary>
        private static readonly Regex secretValueRegex = new Regex("(\"(?:qr_code|phone)\"\\s*:\\s*)\"[^\"]*\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly string relativePath = @"api/QR/npk/plugin";
        private static readonly PluginLogger _logger = new PluginLogger("PrechequeQRClient");

        /// <summary>
        /// The caller sets the timeout, and null properties are left out of the sent body.
        /// </summary>
        public PrechequeQRClient(IPaymentServiceAddressProvider serviceAddressProvider, TimeSpan timeout)
	        : base(serviceAddressProvider, "PrechequeQR",
                    serializerSettings: new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None },
                    timeout: timeout)
        {
        }

        public PrechequeQRResponse RequestQrCode(PrechequeQRRequest request, out HttpStatusCode statusCode)
        {
            var url = UrlHelper.CombineUrl(serverAddress, relativePath);
            _logger.Info($"POST to URL: {url}");
            _logger.Info($"Request: {MaskSecrets(JsonConvert.SerializeObject(request))}");

	        return Post<PrechequeQRResponse>(url, out statusCode, request);
        }

        private static string MaskSecrets(string json)
        {
            if (string.IsNullOrEmpty(json))
                return json;

            try
            {
                // Mask only secret values, keep keys and structure readable for debugging.
                return secretValueRegex.Replace(json, "$1\"<set>\"");
            }
            catch (Exception ex)
            {
                _logger.Warn("Error on mask secrets in precheque QR data", ex);
                // If the replacement fails, the whole request is logged as a placeholder, so the
                // values are still not written out.
                return "<masked>";
            }
        }
    }
}
