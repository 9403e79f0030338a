/*
 * Service contract called by UserPointController to show or hide user points.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;

namespace Brarovo.Front.Api.DigitalSignage.Services.Interfaces
{
    public interface IUserPointService
    {
        Task ShowUserPoints(ShowUserPointsRequest request);

        Task HideUserPoints(HideUserPointsRequest request);
    }
}
