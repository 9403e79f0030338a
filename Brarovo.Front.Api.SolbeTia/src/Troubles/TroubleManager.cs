/*
 * Sends plugin fault reports to the payment service in the background, tagging each with the
 * restaurant and terminal group ids read once at construction. AddTrouble builds the request and
 * hands it to a thread-pool task, so callers never wait on the network. SendTrouble logs any
 * failure from the client instead of letting it escape the task.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.SolbeTia;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.SolbeTia.SessionReport;
using Brarovo.Front.Api.SolbeTia.Troubles.Enums;
using Brarovo.Front.Api.SolbeTia.Troubles.Models;
using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia.Troubles
{
    /// <summary>
    /// Отправка ошибок плагина на сервер
    /// </summary>
    public class TroubleManager : IDisposable
    {
        private readonly TroubleClient client;
        private readonly string organizationId;
        private readonly string crmId;
        private readonly string terminalId;
        private static readonly PluginLogger _logger = new PluginLogger("TroubleManager");

        public TroubleManager(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            client = new TroubleClient(serviceAddressProvider);
            // Read once here; if no host restaurant is returned, the organization and CRM ids stay
            // null for every later report.
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
        }
        public void AddTrouble(PluginTroubleType trouble, string description = null)
        {
            AddPluginTroubleRequest request = null;
            try
            {
                request =
                    new AddPluginTroubleRequest
                    {
                        id = Guid.NewGuid(),
                        Trouble = trouble,
                        Description = description,
                        crmId = crmId,
                        organizationId = organizationId,
                        terminalId = terminalId
                    };
                // Fire-and-forget: the task is not awaited, so failures show up only in the log
                // written by SendTrouble.
                _ = Task.Run(() => SendTrouble(request));
            }
            catch(Exception exc)
            {
                _logger.Error("Error on create and send trouble to server", exc);
            }
        }

        private void SendTrouble(AddPluginTroubleRequest trouble)
        {
            if (trouble == null)
            {
                // The request is always built before the task starts, so this guard fires only if
                // SendTrouble is ever called with null directly.
                throw new ArgumentNullException(nameof(trouble));
            }
            try
            {
                client.SendTrouble(trouble);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on send trouble '{trouble.Trouble}' ({trouble.Description}) to server",
                    ex);
            }
        }

        public void Dispose()
        {
            client?.Dispose();
        }
    }
}
