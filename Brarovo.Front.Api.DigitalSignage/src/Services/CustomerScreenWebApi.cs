/*
 * Receives two cloud operations and passes them on to the plugin. An update request makes the
 * settings service reload settings and then images, logging each step. A screenshot request reads
 * an optional id from the JSON payload and broadcasts it to every connected customer screen
 * through the SignalR hub context.
 */
using System;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.DigitalSignage.Hubs;
using Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public sealed class CustomerScreenWebApi
    {
        private readonly SettingsService settingsService;
        private readonly IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext;

        public CustomerScreenWebApi(
            SettingsService settingsService,
            IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext)
        {
            this.settingsService = settingsService;
            this.customerScreenHubContext = customerScreenHubContext;
        }

        [CloudOperation]
        public void RequestUpdate(object request)
        {
            PluginContext.Log.Info("CustomerScreenWebApi.RequestUpdate called from cloud.");

            // The settings result is only logged, so images are requested whether or not the
            // settings update succeeded.
            var settingsUpdateResult = settingsService.UpdateSettingsByRequest(true);
            PluginContext.Log.Info($"CustomerScreenWebApi.RequestUpdate result: {settingsUpdateResult}");

            settingsService.UpdateImages();
            PluginContext.Log.Info("CustomerScreenWebApi.RequestUpdate: UpdateImages requested.");
        }

        [CloudOperation]
        public void RequestScreenshot(object request)
        {
            // Stays empty when the payload is not a JObject or lacks the key, so the broadcast
            // below still goes out without an id.
            var pluginScreenshotId = string.Empty;

            try
            {
                var requestJson = JsonConvert.SerializeObject(request);
                PluginContext.Log.Info("CustomerScreenWebApi.RequestScreenshot called from cloud. request=" + requestJson);

                if (request is JObject json && json.TryGetValue("pluginScreenshotId", out var pluginScreenshotIdElement))
                {
                    pluginScreenshotId = pluginScreenshotIdElement.ToString();
                }
            }
            catch (Exception ex)
            {
                // Serialization or parsing failures are logged and swallowed so that screens are
                // still asked for a screenshot.
                PluginContext.Log.Info("CustomerScreenWebApi.RequestScreenshot: failed to parse request: " + ex.Message);
            }

            customerScreenHubContext.Clients.All.GetScreenshot(pluginScreenshotId);
        }
    }
}
