/*
 * Talks to the payment service's settings endpoints on behalf of one terminal. GetSettings sends a
 * GET whose query carries the organization, terminal and CRM ids. ConnectAndGetSettings posts the
 * same ids with a connect code and deserializes the reply into a LorbebexSettingsResponse. The
 * POST goes through PostViaWebClient, which builds its own WebClient with a bearer token, logs the
 * request and the response, and reports failures as error text instead of throwing.
 */
using System;
using Brarovo.Front.Api.SolbeTia.Http;
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Logger;
using System.Text;
using Brarovo.Front.Api.SolbeTia.Models;
using System.Net;

namespace Brarovo.Front.Api.SolbeTia.Setting
{
    public class SettingsClient : PaymentServiceClient
    {
        /// <summary>
        /// The address provider goes to the base class; SettingsManager passes itself here.
        /// </summary>
        public SettingsClient(IPaymentServiceAddressProvider serviceAddressProvider) :
            base(serviceAddressProvider, "Settings", true, new JsonSerializerSettings() { Formatting = Formatting.None })
        {
        }

        private readonly string relativePathForGetSettingsWithCrmId = "/api/lorbebex/plugin/settings/crm_id";
        private readonly string relativePathForGetSettings = "/api/lorbebex/plugin/settings";
        private readonly string relativePathForConnect = "/api/lorbebex/plugin/connect";

        private readonly string relativePathForGetSettingsWithCrmIdOld = "/api/lorbebex/settings/crm_id";
        private readonly string relativePathForGetSettingsOld = "/api/lorbebex/settings";
        private readonly string relativePathForConnectOld = "/api/lorbebex/connect";

        public LorbebexSettingsResponse GetSettings()
        {
            var url = Http.UrlHelper.CombineUrl(serverAddress, relativePathForGetSettingsWithCrmIdOld);
            // The query is built by plain interpolation, so ids 5, 7 and 9 give
            // organization_id=5&terminal_id=7&crm_id=9. The out result of Get is discarded, so
            // callers only see the response object.
            var response = Get<LorbebexSettingsResponse>(url, out _,
                $"organization_id={organizationId}" +
                $"&terminal_id={terminalId}" +
                $"&crm_id={crmId}");
            return response;
        }

        public LorbebexSettingsResponse ConnectAndGetSettings(string code, out string error)
        {
            var url = UrlHelper.CombineUrl(serverAddress, relativePathForConnectOld);

            // The anonymous type's member names become the JSON keys, so renaming them changes the
            // request body.
            var request = new
            {
                organization_id = organizationId,
                terminal_id = terminalId,
                crm_id = crmId,
                code
            };

            string response = PostViaWebClient(request, url, out error);

            // Any non-empty error text means the body is missing or is an error payload, so null
            // is returned instead of deserializing it.
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            var responseObject = JsonConvert.DeserializeObject<LorbebexSettingsResponse>(response);

            return responseObject;
        }

        private string PostViaWebClient(object request, string url, out string error)
        {
            // Null members are left out of the body, so a null code is not sent at all.
            var json = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented
            });

            using (var webClient = new WebClient())
            {
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.Headers.Add("Authorization", $"Bearer {token}");

                webClient.Encoding = Encoding.UTF8;

                try
                {
                    _logger.Info($"POST to URL: {url}", nameof(PostViaWebClient));
                    _logger.Info($"Request: {json}", nameof(PostViaWebClient));

                    // UploadString throws WebException on a failed HTTP status, which sends
                    // control to the catch below.
                    var responseString = webClient.UploadString(url, "POST", json);

                    _logger.Info($"Response: {responseString}", nameof(PostViaWebClient));

                    error = null;

                    return responseString;
                }
                catch (System.Net.WebException wex)
                {
                    // When the server answered, its body becomes the error text, or the exception
                    // message if the body is empty. With no response, for example on a connection
                    // failure, Response and the stream are null, so the generic branch below runs.
                    using (var response = wex.Response)
                    using (var stream = response?.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var reader = new System.IO.StreamReader(stream))
                            {
                                var errResp = reader.ReadToEnd();
                                _logger.Error($"WebException response: {errResp}", wex, nameof(PostViaWebClient));
                                error = string.IsNullOrEmpty(errResp) ? wex.Message : errResp;
                                return null;
                            }
                        }
                    }
                    _logger.Error($"WebException on request", wex, nameof(PostViaWebClient));
                    error = wex.Message;
                    return null;
                }
                catch (Exception e)
                {
                    _logger.Error($"Error on send request", e, nameof(PostViaWebClient));
                    error = e.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// One logger is shared by every instance.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(SettingsClient));
    }
}
