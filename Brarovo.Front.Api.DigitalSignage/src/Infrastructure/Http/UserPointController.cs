/*
 * HTTP endpoints that forward show and hide user-points requests to the injected IUserPointService
 * and await the call; no content is returned.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;

namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Http
{
    public class UserPointController : ControllerBase
    {
        private readonly IUserPointService userPointService;

        public UserPointController(IUserPointService qrService)
        {
            // The constructor parameter is named qrService but holds the user point service;
            // passing null fails construction.
            userPointService = qrService ?? throw new ArgumentNullException(nameof(qrService));
        }

        [HttpPost]
        public async Task Show([FromBody] ShowUserPointsRequest request)
        {
            await this.userPointService.ShowUserPoints(request);
        }

        [HttpPost]
        public async Task Hide([FromBody] HideUserPointsRequest request)
        {
            await this.userPointService.HideUserPoints(request);
        }
    }
}
