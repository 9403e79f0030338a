/*
 * Takes a screenshot the customer screen sends (base64 PNG, optionally as a data URI), uploads it
 * to the image service and reports it to the cloud as a PluginScreenshotDto, under the id the
 * cloud asked for it with.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.DigitalSignage.Log;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class ScreenshotService
    {
        private const string PluginScreenshotsRoute = "/api/internal/digital-signage/plugin-screenshots";

        private readonly CsImagesClient csImagesClient;
        private readonly PluginLogger log;

        public ScreenshotService(CsImagesClient csImagesClient, PluginLogger log)
        {
            this.csImagesClient = csImagesClient ?? throw new ArgumentNullException(nameof(csImagesClient));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public async Task ProcessScreenshotAsync(SaveScreenshotRequest request)
        {
            var data = request.Screenshot;
            var comma = data.IndexOf(',');
            if (data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
                data = data.Substring(comma + 1);

            var url = await csImagesClient.UploadImageAsync(Convert.FromBase64String(data), request.ScreenshotId);

            var screenshot = new PluginScreenshotDto
            {
                Id = request.ScreenshotId,
                ScreenshotUrl = url,
                ScreenshotAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Resolution = request.Resolution
            };
            new CloudApiClient().CallWeb(PluginScreenshotsRoute, screenshot);
            log.Info($"ScreenshotService: screenshot {request.ScreenshotId} saved as {url}");
        }
    }
}
