/*
 * Lists the methods the hub can call on connected customer screens: pushing screen state and
 * terminal settings, showing or hiding QR codes, user points and a license notice, and asking for
 * a screenshot by id.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.DigitalSignage.Models;

namespace Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces
{
    public interface ICustomerScreenHubClient
    {
        Task CustomerScreenUpdated(CustomerScreen customerScreen);

        Task TerminalSettingsUpdated(object terminalSettings, bool force = false);

        Task ShowQr(string type, object parameters);

        Task HideQr(string type, object parameters);

        Task ShowUserPoints(object parameters);

        Task HideUserPoints(object parameters);

        Task ShowCustomerScreenLicenseNotification(string message);

        Task HideCustomerScreenLicenseNotification();

        Task GetScreenshot(string screenshotId);
    }
}
