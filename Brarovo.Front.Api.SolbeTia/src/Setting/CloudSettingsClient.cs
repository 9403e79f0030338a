/*
 * Fetches the cloud settings, including the websocket server address, with a GET to a fixed
 * relative path under the configured cloud URL. A built-in URL is used when none is configured,
 * and the restaurant's CRM id goes in the query.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Properties;
using Brarovo.Front.Api.Plugins.Common.Http;
using Brarovo.Front.Api.Plugins.Common.Logger;
using System.Net;

namespace Brarovo.Front.Api.SolbeTia.Setting
{
    public class CloudSettingsClient : BaseHttpClient
    {
        private const string DEFAULT_CLOUD_SETTINGS_URL = "https://cloud-settings.example";
        private readonly string relativePath = "api/settings/getSettings";
        public CloudSettingsClient()
            : base("CloudSettings",
                  Settings.Default.cloudSettings_Url ?? DEFAULT_CLOUD_SETTINGS_URL,
                  true,
                  new JsonSerializerSettings
                  {
                      Formatting = Formatting.None,
                  })
        {
            skipBaseUrl = true;
        }

        public CloudSettings GetCloudSettings()
        {
            var url = UrlHelper.CombineUrl(Settings.Default.cloudSettings_Url ?? DEFAULT_CLOUD_SETTINGS_URL,
                relativePath);
            // If no host restaurant is found, the query becomes crmId= with an empty value.
            return Get<CloudSettings>(url, out HttpStatusCode status_code, $"crmId={PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString()}");
        }
    }
}
