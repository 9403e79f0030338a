using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;

namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Http
{
    /// <summary>
    /// Answers the bare "api" route with the API's own description: the version and every
    /// api/{controller}/{action} it serves.
    /// </summary>
    public class MexController : ControllerBase
    {
        private readonly IActionDescriptorCollectionProvider actions;

        public MexController(IActionDescriptorCollectionProvider actions)
        {
            this.actions = actions;
        }

        [HttpGet]
        public IActionResult Get()
        {
            var routes = actions.ActionDescriptors.Items
                .Where(x => x.RouteValues["controller"] != "Mex")
                .Select(x => $"api/{x.RouteValues["controller"]}/{x.RouteValues["action"]}")
                .OrderBy(x => x)
                .ToArray();
            return Ok(new { version = Services.SettingsService.GetVersion(), routes });
        }
    }
}
