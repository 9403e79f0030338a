/*
 * Serves cached signage resources over HTTP and takes reports of resources that failed on the
 * client. GetResourceById asks IResourcesService for a file stream and sends it with a content
 * type guessed from the id's extension. GetDefaultImage streams a fallback image from a path the
 * service supplies. ResourceError pulls the id out of a full resource URL and checks that the
 * resource exists. It then records the id in ResourceDataStorage once and has SettingsService
 * update its settings.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Services;

namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Http
{
    public class ResourcesController : ControllerBase
    {
        private readonly IResourcesService resourcesService;
        private readonly SettingsService settingsService;

        public ResourcesController(IResourcesService resourcesService, SettingsService settingsService)
        {
            this.resourcesService = resourcesService ?? throw new ArgumentNullException(nameof(resourcesService));
            this.settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        [HttpGet]
        public async Task<IActionResult> GetResourceById([FromQuery] string resourceId)
        {
            // A missing resourceId query value raises an exception instead of producing a 400
            // response.
            if (resourceId == null)
                throw new ArgumentNullException(nameof(resourceId));

            var request = new GetResourceByIdRequest(resourceId);

            var fileStream = await this.resourcesService.GetResourceById(request);
            // The service reports an unknown id as a null stream, which becomes a 404 with a text
            // message.
            if (fileStream == null)
            {
                return StatusCode(404, "Unable to find resource by specified id.");
            }

            // The content type comes only from the id's extension, so an id without a known
            // extension is served as application/octet-stream.
            string contentType = ResolveContentType(resourceId);
            // File takes over the stream and disposes it once the response has been written.
            return File(fileStream, contentType);
        }

        /// <summary>
        /// Checks the lower-cased id against known extensions in order and returns the first match.
        /// For example, "Logo.PNG" gives image/png, "clip.ogg" gives video/ogg, "clip.oga" gives
        /// audio/ogg, and "data.bin" falls through to application/octet-stream.
        /// </summary>
        private static string ResolveContentType(string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
                return "application/octet-stream";

            // ToLowerInvariant makes the match case-insensitive regardless of the current culture.
            var lower = resourceId.ToLowerInvariant();

            // Шрифты
            if (lower.EndsWith(".woff2")) return "font/woff2";
            if (lower.EndsWith(".woff")) return "font/woff";
            if (lower.EndsWith(".ttf")) return "font/ttf";
            if (lower.EndsWith(".otf")) return "font/otf";
            if (lower.EndsWith(".eot")) return "application/vnd.ms-fontobject";

            // Картинки
            if (lower.EndsWith(".png")) return "image/png";
            if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg")) return "image/jpeg";
            if (lower.EndsWith(".gif")) return "image/gif";
            if (lower.EndsWith(".svg")) return "image/svg+xml";
            if (lower.EndsWith(".webp")) return "image/webp";
            if (lower.EndsWith(".bmp")) return "image/bmp";
            if (lower.EndsWith(".ico")) return "image/x-icon";

            // Видео / Аудио
            if (lower.EndsWith(".mp4")) return "video/mp4";
            if (lower.EndsWith(".webm")) return "video/webm";
            if (lower.EndsWith(".ogg") || lower.EndsWith(".ogv")) return "video/ogg";
            if (lower.EndsWith(".avi")) return "video/x-msvideo";
            if (lower.EndsWith(".mp3")) return "audio/mpeg";
            if (lower.EndsWith(".wav")) return "audio/wav";
            if (lower.EndsWith(".oga")) return "audio/ogg";

            // По умолчанию
            return "application/octet-stream";
        }

        [HttpGet]
        public IActionResult GetDefaultImage()
        {
            var filePath = this.resourcesService.GetDefaultImagePath();
            // A null path and a missing file both return 404 before any file is opened.
            if (filePath == null || !System.IO.File.Exists(filePath))
            {
                return StatusCode(404, "Default image not found.");
            }
            
            // FileShare.Read lets other readers open the image at the same time; the response
            // disposes the stream.
            var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Always sent as image/jpeg, whatever the file's real format.
            return File(stream, "image/jpeg");
        }

        [HttpGet]
        public async Task<IActionResult> ResourceError([FromQuery] string resourceId)
        {
            // The query value is expected to be a full resource URL. Splitting on "?resourceId="
            // and taking the second piece gives the bare id, so "x?resourceId=abc.png" becomes
            // "abc.png".
            resourceId = resourceId?.Split(new[] { "?resourceId=" }, StringSplitOptions.RemoveEmptyEntries)[1];

            if (resourceId == null)
                throw new ArgumentNullException(nameof(resourceId));

            var request = new GetResourceByIdRequest(resourceId);

            var fileStream = await this.resourcesService.GetResourceById(request);
            // A report for an id the service can't find returns 404 and changes nothing.
            if (fileStream == null)
            {
                return StatusCode(404, "Unable to find resource by specified id.");
            }

            // The stream was needed only to confirm the resource exists, so it is closed at once
            // to release the file.
            fileStream.Dispose();

            PluginContext.Log.Warn("ResourceError for resourceId " + resourceId);
            // The id is added only when it isn't stored yet, so repeated reports of the same
            // resource leave a single entry.
            var itemAdded = Storage.ResourceDataStorage.GetData(resourceId);
            if (itemAdded == null)
            {
                Storage.ResourceDataStorage.AddData(resourceId);
            }

            // Settings are updated only after the id is recorded, and the client gets a bare 200
            // once the update finishes.
            await this.settingsService.UpdateSettingsInternal(true);

            return StatusCode(200);
        }
    }
}
