/*
 * Uploads PNG bytes to the image service with an HTTP PUT and returns the address where the file
 * can be fetched. Each call gets its own client from the injected factory and logs the upload
 * target.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Brarovo.Front.Api.DigitalSignage.Log;
using Brarovo.Front.Api.DigitalSignage.Settings;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class CsImagesClient
    {
        private readonly string CsImagesBaseUrl;

        private readonly IHttpClientFactory httpClientFactory;
        private readonly PluginLogger log;

        public CsImagesClient(IHttpClientFactory httpClientFactory, PluginLogger log, AppSettings appSettings)
        {
            CsImagesBaseUrl = appSettings.CsImagesBaseUrl;
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Загружает PNG на csimages.
        /// </summary>
        /// <param name="imageBytes">Данные изображения (PNG)</param>
        /// <param name="screenshotId">ID серверного скриншота для группировки. Если null — файл без группы.</param>
        /// <returns>URL загруженного изображения</returns>
        public async Task<string> UploadImageAsync(byte[] imageBytes, string screenshotId)
        {
            // A new GUID per call keeps file names unique. With screenshotId "abc" the path is
            // plugin/abc/<guid>.png, and with a null or empty id it is plugin/<guid>.png. The same
            // path goes under upload for the PUT and under files for the returned address.
            var fileId = Guid.NewGuid().ToString();
            var imagePath = string.IsNullOrEmpty(screenshotId)
                ? $"plugin/{fileId}.png"
                : $"plugin/{screenshotId}/{fileId}.png";

            var uploadUrl = $"{CsImagesBaseUrl}/upload/{imagePath}";

            log.Info($"CsImagesClient: uploading to {uploadUrl}");

            var content = new ByteArrayContent(imageBytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");

            using var httpClient = httpClientFactory.CreateClient();
            var response = await httpClient.PutAsync(uploadUrl, content);
            // Throws on a non-success status, so an address is returned only after the service
            // accepted the upload. That address is built locally, not read from the response.
            response.EnsureSuccessStatusCode();

            return $"{CsImagesBaseUrl}/files/{imagePath}";
        }
    }
}
