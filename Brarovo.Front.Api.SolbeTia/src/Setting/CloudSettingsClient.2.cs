/*
 * Fetches cloud settings with a GET to the settings endpoint, and sends the host restaurant's CRM
 * id as the query. The base URL comes from the application settings, or from a built-in default
 * when that value is null. The constructor gives the same base URL to the base client.
 * GetCloudSettings then builds the complete URL itself.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.Http.BaseHttpClient;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Properties;

namespace Brarovo.Front.Api.SolbeTia.Setting
{
    public class CloudSettingsClient : BaseHttpClient
    {
        private readonly string relativePath = "api/settings/getSettings";
        private const string DEFAULT_CLOUD_SETTINGS_URL = "https://cloud-settings.example";

        public CloudSettingsClient() : base("CloudSettings",
            Brarovo.Front.Api.SolbeTia.Properties.Settings.Default.cloudSettings_Url ?? DEFAULT_CLOUD_SETTINGS_URL,
            true,
            new JsonSerializerSettings() { Formatting = Formatting.None })
        {
            // Set after the base constructor has run, because GetCloudSettings passes a URL that
            // is already absolute.
            skipBaseUrl = true;
        }

        public CloudSettings GetCloudSettings()
        {
            var url = UrlHelper.CombineUrl(
                Brarovo.Front.Api.SolbeTia.Properties.Settings.Default.cloudSettings_Url ?? DEFAULT_CLOUD_SETTINGS_URL,
                relativePath);
            // With no host restaurant, the null-conditional gives null and the query becomes just
            // "crmId=". The out result is discarded.
            return Get<CloudSettings>(
                url,
                out _,
                "crmId=" + PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString());
        }
    }
}
