/*
 * Relays show and hide requests for user points to customer-screen clients through a SignalR hub
 * context. Each method checks the request, then broadcasts its parameters unchanged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api.DigitalSignage.Hubs;
using Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
	public class UserPointService : IUserPointService
	{
		private readonly IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext;

		public UserPointService(IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext)
		{
			this.customerScreenHubContext = customerScreenHubContext ?? throw new ArgumentNullException(nameof(customerScreenHubContext));
		}

		public async Task HideUserPoints(HideUserPointsRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			// Clients.All reaches every connected customer screen, and the parameter dictionary is
			// forwarded even when null.
			await customerScreenHubContext.Clients.All.HideUserPoints(request.Parameters);
		}

		public async Task ShowUserPoints(ShowUserPointsRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			// Same broadcast to all clients as HideUserPoints, sending the show message instead.
			await customerScreenHubContext.Clients.All.ShowUserPoints(request.Parameters);
		}
	}
}
