/*
 * Answers a GET with a JSON object holding the version that SettingsService reports, under the
 * name "version".
 */
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.DigitalSignage.Services;

namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Http
{
    public class TerminalController : ControllerBase
    {
        [HttpGet]
        public ActionResult Info()
        {
            var version = SettingsService.GetVersion();
            return Ok(new { version });
        }
    }
}
