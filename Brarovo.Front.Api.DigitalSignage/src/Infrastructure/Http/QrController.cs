/*
 * HTTP endpoints that pass show and hide QR requests straight to the injected IQrService and await
 * the call; no content is returned.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;

namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Http
{
    public class QrController : ControllerBase
    {
        private readonly IQrService qrService;

        public QrController(IQrService qrService)
        {
            // The service is required, so construction fails with ArgumentNullException when none
            // is supplied.
            this.qrService = qrService ?? throw new ArgumentNullException(nameof(qrService));
        }

        [HttpPost]
        public async Task Show([FromBody] ShowQrRequest request)
        {
            await this.qrService.ShowQr(request);
        }

        [HttpPost]
        public async Task Hide([FromBody] HideQrRequest request)
        {
            await this.qrService.HideQr(request);
        }
    }
}
