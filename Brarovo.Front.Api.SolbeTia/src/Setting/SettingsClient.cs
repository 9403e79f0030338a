/*
 * Talks to the payment service about plugin settings. GetSettings reads them with a GET identified
 * by organization, terminal and CRM ids, and ConnectAndGetSettings posts an activation code and
 * parses the settings sent back. Server address, ids and bearer token come from the base client,
 * and responses pass through a regex that hides secret values before they reach the log.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.Plugins.Common.Http;
using Brarovo.Front.Api.Plugins.Common.Logger;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Brarovo.Front.Api.SolbeTia.Setting
{
    public class SettingsClient : PaymentServiceClient
    {
        private static readonly PluginLogger _logger = new PluginLogger("SettingsClient");

        /// <summary>
        /// Маскирует значения секретных полей в JSON-ответе сервера перед записью
        /// в лог/сообщение об ошибке. Иначе токен и пароли уходят в лог плагина в открытом виде.
        /// </summary>
        private static readonly Regex secretJsonValueRegex = new Regex(
            @"(""(?:precheck_qr_npk_login|precheck_qr_npk_password|access_token|token)""\s*:\s*)""[^""]*""",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Replaces the string value of each listed key, in any case, keeping the key and spacing:
        /// {"token" : "abc"} becomes {"token" : "&lt;set&gt;"}. Null or empty input is returned as
        /// is, and a regex failure yields a fixed placeholder so the raw text is not logged.
        /// </summary>
        private static string MaskSecretsInJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }
            try
            {
                return secretJsonValueRegex.Replace(json, "$1\"<set>\"");
            }
            catch (Exception)
            {
                return "<masked>";
            }
        }

        private readonly string relativePathForGetSettingsWithCrmId = "/api/lorbebex/plugin/settings/crm_id";
        private readonly string relativePathForGetSettings = "/api/lorbebex/plugin/settings";
        private readonly string relativePathForConnect = "/api/lorbebex/plugin/connect";

        private readonly string relativePathForGetSettingsWithCrmIdOld = "/api/lorbebex/settings/crm_id";
        private readonly string relativePathForGetSettingsOld = "/api/lorbebex/settings";
        private readonly string relativePathForConnectOld = "/api/lorbebex/connect";
        public SettingsClient(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider,
                   "Settings",
                    false,
            new JsonSerializerSettings
            {
                Formatting = Formatting.None,
            })
        {

        }

        public LorbebexSettingsResponse GetSettings()
        {
            // The status only picks the log level; the response is returned either way, so callers
            // must check its content, such as errorCode, themselves.
            var url = UrlHelper.CombineUrl(serverAddress, relativePathForGetSettingsWithCrmIdOld);
            var response = Get<LorbebexSettingsResponse>(url, out HttpStatusCode status_code,
                                                        $"organization_id={organizationId}&terminal_id={terminalId}&crm_id={crmId}");
            if (status_code == HttpStatusCode.OK)
            {
                _logger.Info($"Settings received: status {(int)status_code}");
                return response;
            }
            else
            {
                _logger.Warn($"Settings request completed with status {(int)status_code}");
                return response;
            }
        }
        public LorbebexSettingsResponse ConnectAndGetSettings(string code, out string error)
        {
            var url = UrlHelper.CombineUrl(serverAddress, relativePathForConnectOld);
            // The anonymous object is serialized with these exact property names, so crmId is sent
            // as written, unlike the snake_case keys beside it.
            var request = new { organization_id = organizationId, terminal_id = terminalId, crmId = crmId, code = code };
            var response = PostViaWebClient(request, url, out error);

            // Any non-empty error, whether a server error body or an exception message, makes this
            // return null and passes the error to the caller.
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<LorbebexSettingsResponse>(response);
        }

        private string PostViaWebClient(object request, string url, out string error)
        {
            // Null members are dropped, so a null code or id is not sent at all.
            var json = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented
            });
            using (var client = new WebClient())
            {
                client.Headers.Add("Content-Type", "application/json");
                // Every POST carries the token from the base client as a bearer header.
                client.Headers.Add("Authorization", $"Bearer {token}");
                client.Encoding = Encoding.UTF8;
                try
                {
                    _logger.Info($"POST to URL: {url}");
                    _logger.Info($"Request: {json}");
                    var result = client.UploadString(url, "POST", json);
                    _logger.Info($"Response: {MaskSecretsInJson(result)}");
                    error = null;
                    return result;
                }
                catch (WebException webex)
                {
                    // When the server answered with an error status, its body becomes the error
                    // text so the caller sees the server's message; without a body, the exception
                    // message is used.
                    using (var response = webex.Response)
                    using (var stream = response?.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                var errorResponse = reader.ReadToEnd();
                                _logger.Error($"WebException response: {MaskSecretsInJson(errorResponse)}", webex);
                                error = string.IsNullOrEmpty(errorResponse) ? webex.Message : errorResponse;
                                return null;
                            }
                        }
                    }
                    _logger.Error("WebException on request", webex);
                    error = webex.Message;
                    return null;
                }
                catch (Exception exc)
                {
                    // Any other failure also sets the error to the exception message and falls
                    // through to return null.
                    _logger.Error("Error on send request", exc);
                    error = exc.Message;
                }
            }
            return null;
        }
    }
}
