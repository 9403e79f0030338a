/*
 * Relays QR show and hide requests to every client connected to the customer screen SignalR hub,
 * passing the request's QR type and parameters unchanged. Each method rejects a null request
 * before sending anything.
 */
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api.DigitalSignage.Hubs;
using Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class QrService : IQrService
    {
        private readonly IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext;

        public QrService(IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext)
        {
            // The hub context is required, so construction fails at once instead of on the first
            // QR call.
            this.customerScreenHubContext = customerScreenHubContext ?? throw new ArgumentNullException(nameof(customerScreenHubContext));
        }

        public async Task ShowQr(ShowQrRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Clients.All broadcasts to every connected customer screen; no single client is
            // targeted.
            await customerScreenHubContext.Clients.All.ShowQr(request.QrType, request.Parameters);
        }

        public async Task HideQr(HideQrRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Hiding is broadcast the same way, so every screen receives the hide for this QR
            // type.
            await customerScreenHubContext.Clients.All.HideQr(request.QrType, request.Parameters);
        }
    }
}
