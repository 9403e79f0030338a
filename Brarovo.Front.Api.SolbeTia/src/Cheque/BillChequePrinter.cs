/*
 * Adds a QR-code block to the printed bill (precheque) when the host raises its bill-printing
 * notification. Init subscribes, and each notification passes an order id to BillChequePrinting.
 * That method skips delivery orders and returns null if printing is off or there is nowhere to get
 * QR data from. The QR data comes from the provider when one was given; otherwise it is
 * precheque_url plus a query string of restaurant id, unpaid amount and order id. The text lines
 * come from settings or built-in defaults, and qr_split_footer chooses the layout. Dispose removes
 * the subscriptions in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Disposables;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.Plugins.Common.Http;
using Brarovo.Front.Api.SolbeTia.Properties;
using Brarovo.Front.Api.SolbeTia.PrechequeQR;

namespace Brarovo.Front.Api.SolbeTia.Cheque
{
    public class BillChequePrinter: IDisposable
    {
        private readonly string organizationId;
        private readonly string terminalId;
        private readonly string crmId;
        private readonly string restaurantId;
        /// <summary>
        /// Holds every subscription made by Init so that Dispose can release them last-in,
        /// first-out.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        /// <summary>
        /// Null when the parameterless constructor is used, and then the link is built from
        /// precheque_url instead.
        /// </summary>
        private readonly PrechequeQRProvider prechequeQRProvider;

        public BillChequePrinter()
        {
            // The null-conditional makes organizationId and crmId null when no host restaurant is
            // returned, but terminalId has no such guard.
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();

            // The result may be blank, and BuildQueryParams then leaves the restaurant id out of
            // the link.
            restaurantId = RestaurantIdBuilder.Build(organizationId, terminalId, crmId);
        }

        /// <summary>
        /// Chains to this() so that the three ids and restaurantId are set before the provider is
        /// stored.
        /// </summary>
        public BillChequePrinter(PrechequeQRProvider prechequeQRProvider) : this()
        {
            this.prechequeQRProvider = prechequeQRProvider;
        }

        public void Init()
        {
            // Each call adds one more subscription, so calling Init twice makes the handler run
            // twice per notification.
            subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(id => BillChequePrinting(id)));
        }

        private BillCheque BillChequePrinting(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            if (order is IDeliveryOrder)
                return null;
            // Ends here when the setting turns printing off, or when there is neither a provider
            // nor a URL to build a link from.
            if (!Settings.Default.print_precheque || (prechequeQRProvider == null && string.IsNullOrWhiteSpace(Settings.Default.precheque_url)))
                return null;

            // The QR holds the link or the NPK code the service gives (precheque_qr_type).
            string prechequeLink;
            if (prechequeQRProvider != null)
                prechequeLink = prechequeQRProvider.ResolveQrData(orderId, order, out _);
            else
            {
                string queryParams = BuildQueryParams(orderId);
                // A trailing slash is trimmed from the base so that exactly one "/" joins it to
                // the query part, and a blank query part leaves the bare URL.
                prechequeLink = Settings.Default.precheque_url.TrimEnd('/') + (string.IsNullOrWhiteSpace(queryParams) ? "" : "/" + queryParams);
            }
            // A blank result from either source means no block is added to the bill.
            if (string.IsNullOrWhiteSpace(prechequeLink))
                return null;

            // The texts before and after the QR: the settings' lines, or the plug-in's own.
            var beforeText = Lines(Settings.Default.precheque_qr_before_text, "Lorbebex Мейрамханалар", "шот төлеу және шайпұл беру");
            var afterText = Lines(Settings.Default.precheque_qr_after_text, "Lorbebex Рестораны", "оплата счета и чаевые");

            if (Settings.Default.qr_split_footer)
            {
                // Split layout puts all the text in a one-column table as centred cells, which
                // goes before the footer.
                var table = new System.Xml.Linq.XElement("table");
                var columns = new System.Xml.Linq.XElement("columns");
                columns.Add(new System.Xml.Linq.XElement("column"));
                table.Add(columns);
                var cells = new System.Xml.Linq.XElement("cells");
                foreach (var line in beforeText)
                    cells.Add(new System.Xml.Linq.XElement("c", new System.Xml.Linq.XElement("center", line)));
                // The QR goes into AfterFooter, so it prints below the footer and below both
                // groups of text, and this branch sets no size attribute.
                var qrEn = new System.Xml.Linq.XElement("qrcode", prechequeLink);
                foreach (var line in afterText)
                    cells.Add(new System.Xml.Linq.XElement("c", new System.Xml.Linq.XElement("center", line)));
                table.Add(cells);
                return new BillCheque { BeforeFooter = table, AfterFooter = qrEn };
            }
            else
            {
                var root = new System.Xml.Linq.XElement("doc");
                foreach (var line in beforeText)
                    root.Add(new System.Xml.Linq.XElement("center", line));
                var qr = new System.Xml.Linq.XElement("qrcode", prechequeLink);
                // The size comes straight from the qr_size setting.
                qr.SetAttributeValue("size", Settings.Default.qr_size);
                root.Add(qr);
                foreach (var line in afterText)
                    root.Add(new System.Xml.Linq.XElement("center", line));
                // Single layout puts the text, QR and text in order into one doc element placed
                // after the footer.
                return new BillCheque { AfterFooter = root };
            }
        }

        /// <summary>
        /// Text is split on any newline style and empty lines are dropped, so "A\r\n\r\nB" gives
        /// ["A","B"]; a line of only spaces is kept.
        /// </summary>
        private static string[] Lines(string text, params string[] defaultLines) => string.IsNullOrWhiteSpace(text)
            ? defaultLines
            : text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

        private string BuildQueryParams(Guid id)
        {
            // Stays null when the order cannot be found, so no amount is sent.
            string amount = null;
            var order = PluginContext.Operations.TryGetOrderById(id);
            if (order != null)
                amount = (order.ResultSum - order.ProcessedPaymentsSum).ToString(CultureInfo.InvariantCulture);
            var queryParams = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(restaurantId))
                queryParams.Add("restarauntId", restaurantId);
            if (!string.IsNullOrWhiteSpace(amount))
                queryParams.Add("amount", amount);
            // The order id is always included, even when the other parameters are left out.
            queryParams.Add("orderId", id.ToString());
            return QueryBuilder.BuildQuery(queryParams);
        }

        public void Dispose()
        {
            // Pops until the stack is empty, so a second call finds nothing to release and does
            // nothing.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }
    }
}
