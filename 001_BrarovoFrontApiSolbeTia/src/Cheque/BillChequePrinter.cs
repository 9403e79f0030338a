using System;
using System.Collections.Generic;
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
        private readonly string restarauntId;
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        private readonly PrechequeQRProvider prechequeQRProvider;

        public BillChequePrinter()
        {
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();

            restarauntId = RestarauntIdBuilder.Build(organizationId, terminalId, crmId);
        }

        public BillChequePrinter(PrechequeQRProvider prechequeQRProvider) : this()
        {
            this.prechequeQRProvider = prechequeQRProvider;
        }

        public void Init()
        {
            subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(id => BillChequePrinting(id)));
        }

        private BillCheque BillChequePrinting(Guid orderId)
        {
            if (PluginContext.Operations.GetOrderById(orderId) is IDeliveryOrder)
                return null;
            if (!Settings.Default.print_precheque || string.IsNullOrWhiteSpace(Settings.Default.precheque_url))
                return null;

            string queryParams = BuildQueryParams(orderId);
            string prechequeLink = Settings.Default.precheque_url.TrimEnd('/') + (string.IsNullOrWhiteSpace(queryParams) ? "" : "/" + queryParams);

            if (Settings.Default.qr_split_footer)
            {
                var table = new System.Xml.Linq.XElement("table");
                var columns = new System.Xml.Linq.XElement("columns");
                columns.Add(new System.Xml.Linq.XElement("column"));
                table.Add(columns);
                var cells = new System.Xml.Linq.XElement("cells");
                cells.Add(new System.Xml.Linq.XElement("c", new System.Xml.Linq.XElement("center", "Lorbebex Мейрамханалар")));
                cells.Add(new System.Xml.Linq.XElement("c", new System.Xml.Linq.XElement("center", "шот төлеу және шайпұл беру")));
                var qrEn = new System.Xml.Linq.XElement("qrcode", prechequeLink);
                cells.Add(new System.Xml.Linq.XElement("c", new System.Xml.Linq.XElement("center", "Lorbebex Рестораны")));
                cells.Add(new System.Xml.Linq.XElement("c", new System.Xml.Linq.XElement("center", "оплата счета и чаевые")));
                table.Add(cells);
                return new BillCheque { BeforeFooter = table, AfterFooter = qrEn };
            }
            else
            {
                var root = new System.Xml.Linq.XElement("doc");
                root.Add(new System.Xml.Linq.XElement("center", "Lorbebex Мейрамханалар"));
                root.Add(new System.Xml.Linq.XElement("center", "шот төлеу және шайпұл беру"));
                var qr = new System.Xml.Linq.XElement("qrcode", prechequeLink);
                qr.SetAttributeValue("size", Settings.Default.qr_size);
                root.Add(qr);
                root.Add(new System.Xml.Linq.XElement("center", "Lorbebex Рестораны"));
                root.Add(new System.Xml.Linq.XElement("center", "оплата счета и чаевые"));
                return new BillCheque { AfterFooter = root };
            }
        }

        private string BuildQueryParams(Guid id)
        {
            string amount = null;
            var order = PluginContext.Operations.TryGetOrderById(id);
            if (order != null)
                amount = (order.ResultSum - order.ProcessedPaymentsSum).ToString();
            var queryParams = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(restarauntId))
                queryParams.Add("restarauntId", restarauntId);
            if (!string.IsNullOrWhiteSpace(amount))
                queryParams.Add("amount", amount);
            queryParams.Add("orderId", id.ToString());
            return QueryBuilder.BuildQuery(queryParams);
        }

        public void Dispose()
        {
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }
    }
}
