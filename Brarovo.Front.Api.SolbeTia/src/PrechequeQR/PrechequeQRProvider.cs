/*
 * Decides what the pre-bill QR holds for an order. ResolveQrData reads the configured mode. In NPK
 * mode it first asks the payment service for a one-time code through TryGetNpkQrCode, and when
 * that yields nothing it falls back to a link from PrechequeQRLinkBuilder, but only if a
 * pre-cheque URL is set. The organization, terminal and CRM ids are read once at construction and
 * shared by the NPK request and the link. Every failure returns null together with a reason, so a
 * caller gets only a QR string or null, plus the mode that was used.
 */
using System;
using System.Diagnostics;
using System.Net;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.PrechequeQR.Enums;
using Brarovo.Front.Api.SolbeTia.PrechequeQR.Models;
using Brarovo.Front.Api.SolbeTia.Properties;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia.PrechequeQR
{
    public class PrechequeQRProvider
    {
        private static readonly PluginLogger _logger = new PluginLogger("PrechequeQRProvider");
        private const int ErrorDescriptionMaxLength = 200;
        /// <summary>
        /// Limits each NPK call to three seconds. When no answer comes, the link fallback is tried
        /// instead.
        /// </summary>
        private const int RequestTimeoutMilliseconds = 3000;

        private readonly IPaymentServiceAddressProvider serviceAddressProvider;
        private readonly string organizationId;
        private readonly string terminalId;
        private readonly string crmId;
        private readonly string restaurantId;

        public PrechequeQRProvider(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            this.serviceAddressProvider = serviceAddressProvider;
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            // The combined id is used only in the link query.
            restaurantId = RestaurantIdBuilder.Build(organizationId, terminalId, crmId);
        }

        /// <summary>
        /// Resolves the one-use precheque QR data for an opened, not yet paid order.
        /// </summary>
        /// <param name="orderId">The order id added to the link query.</param>
        /// <param name="order">The opened order snapshot for payment calculation and service logging.</param>
        /// <param name="usedMode">The mode that was actually used: the configured mode or LINK as fallback.</param>
        public string ResolveQrData(Guid orderId, IOrder order, out PrechequeQrTypes usedMode)
        {
            var configuredMode = PrechequeQrTypesExtensions.Parse(Settings.Default.precheque_qr_type);

            // Stays at the configured mode unless a link is returned. When the result is null in
            // NPK mode, it still reports NPK.
            usedMode = configuredMode;

            _logger.InfoOrder($"Precheque QR mode: {configuredMode.ToSettingString()}", order);

            var link = Settings.Default.precheque_url;
            var hasLink = !string.IsNullOrWhiteSpace(link);

            if (configuredMode == PrechequeQrTypes.Npk)
            {
                // NPK mode. An empty or rejected response is not fatal: fall back to LINK below.
                // Without a precheque URL nothing is returned and the precheck is not printed.
                var npkQrCode = TryGetNpkQrCode(order, out var noNpkReason);
                if (npkQrCode != null)
                {
                    return npkQrCode;
                }

                if (!hasLink)
                {
                    _logger.WarnOrder($"Precheque QR skipped: {noNpkReason}; fallback to LINK is not possible because precheque_url is empty; precheck is not printed", order);
                    return null;
                }

                _logger.WarnOrder($"Precheque QR skipped: {noNpkReason}; fallback to LINK", order);
            }

            // In LINK mode with no URL, the method returns null without logging a warning.
            if (!hasLink)
            {
                return null;
            }

            usedMode = PrechequeQrTypes.Link;
            return PrechequeQRLinkBuilder.BuildLink(link, restaurantId, orderId, order);
        }

        /// <summary>
        /// Requests the one-use QR code of the SM-NPK precheque from the payment service.
        /// </summary>
        /// <returns>Qr code on success; otherwise <c>null</c> and the reason is returned in <paramref name="noNpkReason"/>.</returns>
        private string TryGetNpkQrCode(IOrder order, out string noNpkReason)
        {
            noNpkReason = null;

            // Uses the same truncated amount as the link: 99.99 due gives 99, while 0.40 gives 0
            // and skips the request.
            var unPaid = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum);
            if (unPaid <= 0)
            {
                noNpkReason = $"unPaid is {unPaid}, NPK request is not required";
                return null;
            }

            var configurationProblem = GetNpkConfigurationProblem();
            if (configurationProblem != null)
            {
                noNpkReason = configurationProblem;
                return null;
            }

            try
            {
                // Each attempt gets a new request id.
                var request = new PrechequeQRRequest
                {
                    id = Guid.NewGuid(),
                    organizationId = organizationId,
                    terminalId = terminalId,
                    crmId = crmId,
                    order = OrderConverter.ConvertToOrder(order, null, true) // order is not paid yet
                };

                var stopwatch = Stopwatch.StartNew();
                PrechequeQRResponse response;
                HttpStatusCode statusCode;
                // A new client is created and disposed for every request, so the current service
                // address and the short timeout apply each time.
                using (var client = new PrechequeQRClient(serviceAddressProvider, TimeSpan.FromMilliseconds(RequestTimeoutMilliseconds)))
                {
                    response = client.RequestQrCode(request, out statusCode);
                }
                stopwatch.Stop();

                // All five conditions are needed. A reply with success set but a blank qr_code is
                // treated as a rejection.
                if (statusCode == HttpStatusCode.OK && response != null && response.success && response.data != null && !string.IsNullOrWhiteSpace(response.data.qr_code))
                {
                    _logger.InfoOrder($"Precheque QR received from service: status {(int)statusCode}, elapsed {stopwatch.ElapsedMilliseconds} ms, qr_code <present> length={response.data.qr_code.Length}", order);
                    return response.data.qr_code;
                }

                // Status 300 with no reply object is read here as the client's report of a timeout
                // or network error, and it is logged that way.
                var statusDescription = statusCode == HttpStatusCode.MultipleChoices && response == null
                    ? "no response (timeout or network error)"
                    : $"status {(int)statusCode}";
                // The empty-QR note is added only when the service reported success with status
                // 200.
                var emptyQrDescription = statusCode == HttpStatusCode.OK && response != null && response.success
                    ? ", qr_code is empty"
                    : string.Empty;
                var serviceDescription = string.IsNullOrWhiteSpace(response?.description)
                    ? string.Empty
                    : $", description \"{Truncate(response.description)}\"";
                _logger.WarnOrder($"Precheque QR not received: {statusDescription}{emptyQrDescription}, errorCode {response?.error_code ?? "<none>"}{serviceDescription}, elapsed {stopwatch.ElapsedMilliseconds} ms", order);
                noNpkReason = $"{statusDescription}, errorCode {response?.error_code ?? "<none>"}{serviceDescription}, elapsed {stopwatch.ElapsedMilliseconds} ms";
                return null;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error while building precheque QR", order, ex);
                noNpkReason = "error while building NPK request";
                return null;
            }
        }

        /// <summary>
        /// Checks the prerequisites of the plugin NPK request. 
        /// </summary>
        /// <returns>Problem description or <c>null</c> when NPK mode can be used.</returns>
        private string GetNpkConfigurationProblem()
        {
            // With no server address, no request is attempted.
            if (string.IsNullOrWhiteSpace(serviceAddressProvider?.Server))
            {
                return "service address (websocket_server) is empty";
            }

            if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(terminalId) || string.IsNullOrWhiteSpace(crmId))
            {
                return "organization_id, terminal_id or crm_id is empty";
            }

            return null;
        }

        /// <summary>
        /// Flattens line breaks to spaces, trims the text and keeps at most 200 characters, so a
        /// 250-character service description is logged as its first 200 characters.
        /// </summary>
        private static string Truncate(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var oneLine = value.Replace("\r", " ").Replace("\n", " ").Trim();
            return oneLine.Length <= ErrorDescriptionMaxLength ? oneLine : oneLine.Substring(0, ErrorDescriptionMaxLength);
        }
    }
}
