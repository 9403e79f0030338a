/*
 * Reports plugin troubles to a server without blocking the caller. The constructor reads the host
 * restaurant's department and CRM ids and the terminal group id once. AddTrouble stamps those
 * values and a fresh Guid onto each request. It then hands the request to a thread-pool task that
 * sends it through TroubleClient. Send failures are logged instead of thrown. Dispose releases the
 * client.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.SessionReport;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.SolbeTia.Troubles.Enums;
using Brarovo.Front.Api.SolbeTia.Troubles.Models;

namespace Brarovo.Front.Api.SolbeTia.Troubles
{
    public class TroubleManager : IDisposable
    {
        private readonly TroubleClient client;
        private readonly string organizationId;
        private readonly string crmId;
        private readonly string terminalId;

        private static readonly PluginLogger _logger = new PluginLogger(nameof(TroubleManager));

        public TroubleManager(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            client = new TroubleClient(serviceAddressProvider);

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            // Both ids stay null when no host restaurant is returned, and every request then
            // carries null for them.
            organizationId = restaurant?.DepartmentId.ToString();
            crmId = restaurant?.CrmId.ToString();

            var hostTerminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
            terminalId = hostTerminalsGroup.Id.ToString();
        }

        public void AddTrouble(PluginTroubleType trouble, string description = null)
        {
            AddPluginTroubleRequest request;
            try
            {
                request = new AddPluginTroubleRequest()
                {
                    id = Guid.NewGuid(),
                    Trouble = trouble,
                    Description = description,
                    crmId = crmId,
                    organizationId = organizationId,
                    terminalId = terminalId
                };

                // Fire-and-forget: the task is not awaited, so AddTrouble returns before the send
                // finishes.
                Task.Run(() => { SendTrouble(request); });
            }
            catch (Exception e)
            {
                // Only failures in building the request or in scheduling the task reach this
                // handler. Send errors are logged inside SendTrouble.
                _logger.Error("Error on create and send trouble to server", e, nameof(AddTrouble));
            }
        }

        private void SendTrouble(AddPluginTroubleRequest trouble)
        {
            if (trouble == null)
            {
                // This is thrown on the worker task, outside the try in AddTrouble.
                throw new ArgumentNullException(nameof(trouble));
            }

            try
            {
                client.SendTrouble(trouble);
            }
            catch (Exception e)
            {
                // A null Description shows as empty parentheses in this message.
                _logger.Error($"Error on send trouble '{trouble.Trouble}' ({trouble.Description}) to server", e, nameof(SendTrouble));
            }
        }

        public void Dispose()
        {
            client?.Dispose();
        }
    }
}
