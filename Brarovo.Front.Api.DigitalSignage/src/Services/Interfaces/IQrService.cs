/*
 * Service contract behind QrController: one call shows a QR code and the other hides it.
 */
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.DigitalSignage.Services.Interfaces
{
    public interface IQrService
    {
        Task ShowQr(ShowQrRequest request);

        Task HideQr(HideQrRequest request);
    }
}
