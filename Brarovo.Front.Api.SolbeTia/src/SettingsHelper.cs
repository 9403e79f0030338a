/*
 * Talks to remote HTTP services for the plugin's connection settings. GetCurrentWebosketServer
 * asks a cloud settings service, keyed by the host restaurant's CrmId, for the websocket server
 * address and falls back to the stored value. GetSettings and Connect derive an HTTPS base address
 * from the stored websocket_server and call it through the private GET and POST helpers. Those
 * helpers report failure through an out error string instead of throwing, and callers return null
 * whenever error is set.
 */
using Brarovo.Front.Api.Data.Print;
using System;
using System.IO;
using System.Text;
using static Brarovo.Front.Api.SolbeTia.Properties.Settings;

namespace Brarovo.Front.Api.SolbeTia
{
    internal class SettingsHelper
    {
        internal static string GetCurrentWebosketServer()
        {
            try
            {
                var web = new System.Net.WebClient();
                // A null host restaurant leaves crmId empty in the query instead of throwing,
                // since interpolating null gives an empty string.
                string response = web.DownloadString($"https://service.settings-cloud.example/api/settings/getSettings?crmId={PluginContext.Operations.GetHostRestaurant()?.CrmId}");
                var r = Newtonsoft.Json.JsonConvert.DeserializeObject<CloudSettings>(response);
                // A reply without websocket_server, or one that deserializes to null, falls back
                // to the stored setting.
                return r?.websocket_server ?? Default.websocket_server;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            // Reached only after an exception, and the stored address is returned then too.
            return Default.websocket_server;
        }

        public static models.ObdatecSettingsResponse GetSettings(string organization_id, string terminal_id, string crm_id, out string error)
        {
            try
            {
                string res = GET($"{Default.websocket_server.Replace("wss", "https").TrimEnd('/')}/api/lorbebex/settings/crm_id?organization_id={organization_id}&terminal_id={terminal_id}&crm_id={crm_id}", out error);
                // Any error text, including an HTTP error body, yields null, and error carries the
                // reason to the caller.
                if (!string.IsNullOrEmpty(error))
                {
                    return null;
                }
                return Newtonsoft.Json.JsonConvert.DeserializeObject<models.ObdatecSettingsResponse>(res);
            }
            catch (Exception e)
            {
                // Deserialization failures land here, so the caller gets null together with the
                // exception message.
                error = e.Message;
                return null;
            }
        }        
        public static models.ObdatecSettingsResponse Connect(string organization_id, string terminal_id, string crmId, string code, out string error)
        {
            // The anonymous object is serialized with crmId renamed to crm_id, and POST's
            // serializer settings drop null members.
            string res = POST(new { organization_id, terminal_id, crm_id = crmId, code }, $"{Default.websocket_server.Replace("wss", "https").TrimEnd('/')}/api/lorbebex/connect", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return Newtonsoft.Json.JsonConvert.DeserializeObject<models.ObdatecSettingsResponse>(res);
        }
        #region REST
        /// <summary>
        /// On success, returns the response body and sets error to null; on failure, returns null
        /// and sets error, so callers check error rather than the result.
        /// </summary>
        private static string GET(string url, out string error)
        {
            try
            {
                System.Net.WebClient client = new System.Net.WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Encoding = Encoding.UTF8;
                PluginContext.Log.Info($"{url}");
                var res = client.DownloadString(url);
                PluginContext.Log.Info($"{res}");
                error = null;
                return res;
            }
            catch (System.Net.WebException we)
            {
                // When the server answered with an error status, its body as read becomes the
                // error text; without a response, as with a connection failure, the exception
                // message is used.
                var stream = we.Response?.GetResponseStream();
                if (stream != null)
                {
                    string errorResposne;
                    using (var reader = new StreamReader(stream)) errorResposne = reader.ReadToEnd();
                    // Closes the response once its stream has been read.
                    we.Response.Close();
                    error = (errorResposne);
                    return null;
                }
                else
                {
                    error = we.Message;
                    PluginContext.Log.Info($"{we.ToString()}");
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                PluginContext.Log.Info($"{ex.ToString()}");
                return null;
            }
        }
        /// <summary>
        /// Follows the same contract as GET, but sends the request as indented JSON with the POST
        /// method.
        /// </summary>
        private static string POST(object request, string url, out string error)
        {
            //Преобразуем запрос в формат json;
            var json_request = Newtonsoft.Json.JsonConvert.SerializeObject(request, new Newtonsoft.Json.JsonSerializerSettings()
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.Indented
            });
            try
            {
                System.Net.WebClient client = new System.Net.WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Encoding = Encoding.UTF8;
                PluginContext.Log.Info($"{json_request}");
                var res = client.UploadString(url, "POST", json_request);
                PluginContext.Log.Info($"{res}");
                error = null;
                return res;
            }
            catch (System.Net.WebException we)
            {
                var stream = we.Response?.GetResponseStream();
                if (stream != null)
                {
                    string errorResposne;
                    using (var reader = new StreamReader(stream)) errorResposne = reader.ReadToEnd();
                    we.Response.Close();
                    // Unlike GET, an empty error body falls back to the exception message, so
                    // error is never empty on this path.
                    error = string.IsNullOrEmpty(errorResposne) ? we.Message : errorResposne;
                    return null;
                }
                else
                {
                    error = we.Message;
                    PluginContext.Log.Info($"{we.ToString()}");
                    return null;
                }                
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                PluginContext.Log.Info($"{ex.ToString()}");
                return null;
            }
        }
        #endregion
    }
}
