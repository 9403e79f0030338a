/*
 * Receives screenshots posted by the client and passes them to ScreenshotService. A request with
 * no body or with empty screenshot data gets a 400 before any processing. If processing throws,
 * the exception is logged and returned as a 500 carrying its message. Success returns a bare 200.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.DigitalSignage.Log;
using Brarovo.Front.Api.DigitalSignage.Services;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;

namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Http
{
    public class ScreenshotController : ControllerBase
    {
        private readonly ScreenshotService screenshotService;
        private readonly PluginLogger log;

        public ScreenshotController(ScreenshotService screenshotService, PluginLogger log)
        {
            this.screenshotService = screenshotService ?? throw new ArgumentNullException(nameof(screenshotService));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        [HttpPost]
        public async Task<IActionResult> Save([FromBody] SaveScreenshotRequest request)
        {
            if (request == null)
                return StatusCode(400, "Request body is required.");

            if (string.IsNullOrEmpty(request.Screenshot))
                return StatusCode(400, "Screenshot data is required.");

            try
            {
                // The id and resolution are logged before processing, so a failure logged below
                // can be matched to its request.
                log.Info($"ScreenshotController.Save: screenshotId={request.ScreenshotId}, resolution={request.Resolution}");
                await screenshotService.ProcessScreenshotAsync(request);
                return StatusCode(200);
            }
            catch (Exception ex)
            {
                log.Error($"ScreenshotController.Save failed: {ex.Message}", ex);
                return StatusCode(500, ex.Message);
            }
        }
    }
}
