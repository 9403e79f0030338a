/*
 * Builds and sends a report whenever the cafe session is closing. The constructor captures the
 * host identifiers and subscribes to CafeSessionClosing. On the event, CreateAndSendReport takes
 * the last session, collects the closed orders that fall inside it, sums their totals and
 * confirmed plugin-type payments, and hands the request to a background task. Dispose releases the
 * client and the subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.SessionReport.Models;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.SolbeTia.SessionReport
{
    internal class SessionReportManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger($@"{nameof(SessionReportManager)}");

        /// <summary>
        /// May be null, in which case every TypeSum is zero and TypeOrdersCount stays zero.
        /// </summary>
        private readonly IPaymentType pluginPaymentType;
        private readonly SessionReportClient client;
        private readonly string organizationId;
        private readonly string crmId;
        private readonly string terminalId;
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public SessionReportManager(IPaymentServiceAddressProvider serviceAddressProvider, IPaymentType pluginPaymentType)
        {
            this.pluginPaymentType = pluginPaymentType;
            client = new SessionReportClient(serviceAddressProvider);
            
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

            // The returned disposable is kept so Dispose can detach the handler.
            subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(OnCafeSessionClosing));
        }

        /// <summary>
        /// The printer and view manager passed with the event are not used.
        /// </summary>
        private void OnCafeSessionClosing((IReceiptPrinter ApiPrinter, IViewManager Manager) tuple)
        {
            CreateAndSendReport();
        }
        
        private void CreateAndSendReport()
        {
            try
            {
                // Null both when GetCafeSessions returns null and when it returns an empty
                // sequence; then the handler only logs and sends nothing.
                var session = PluginContext.Operations.GetCafeSessions()?.LastOrDefault();
                if (session == null)
                {
                    _logger.Error("Can't create report for cafe session. Session not exist", null, nameof(CreateAndSendReport));
                    return;
                }
                
                // CloseTime is the local time at the moment of handling, used as the upper bound
                // for selecting orders.
                var report = new Models.SessionReport
                {
                    ReportId = Guid.NewGuid(),
                    OpenTime = session.OpenTime,
                    SessionId = session.Id,
                    SessionNumber = session.Number,
                    CloseTime = DateTime.Now
                };
                _logger.Info($"Open new report '{report.ReportId}' for session '{report.SessionId}' (opened at: {report.OpenTime})", nameof(CreateAndSendReport));
                
                // Must run before the request is built, because the request copies the totals and
                // counts as values at construction.
                AddSessionOrdersToReport(report);

                var request = new SessionReportRequest(report)
                {
                    id = Guid.NewGuid(),
                    crmId = crmId,
                    organizationId = organizationId,
                    terminalId = terminalId
                };
                
                // Sending runs on the thread pool so the closing handler does not wait for the
                // HTTP call; send errors are logged inside SendReport, not by the catch below.
                Task.Run(() => SendReport(request));
            }
            catch (Exception ex)
            {
                _logger.Error("Error on create and send report to server", ex, nameof(CreateAndSendReport));
            }
        }

        private void AddSessionOrdersToReport(Models.SessionReport report)
        {
            // The lower bound is exclusive and the upper one inclusive: with a session opened at
            // 10:00, an order closed exactly at 10:00 is left out.
            var orders = PluginContext.Operations
                .GetOrders(false, false)
                .Where(o =>
                    o.Status == OrderStatus.Closed
                    && o.CloseTime > report.OpenTime
                    && o.CloseTime <= report.CloseTime)
                .ToList();

            _logger.Info($"Add {orders.Count} orders to report '{report.ReportId}' for session '{report.SessionId}'",
                nameof(AddSessionOrdersToReport));
            
            foreach (var order in orders)
            {
                // Every payment is listed; filtering by plugin type happens on this copy.
                var paymentsReport = order.Payments.Select(s => new SessionOrderPaymentTypeReport
                {
                    Sum = s.Sum,
                    Status = s.Status,
                    Type = s.Type.Name
                }).ToList();

                // Payments are matched to the plugin type by name only.
                var paymentsForPaymentType = pluginPaymentType == null 
                    ? new List<SessionOrderPaymentTypeReport>() 
                    : paymentsReport.Where(op => op.Type == pluginPaymentType.Name).ToList();

                // Only Confirmed payments add to the sum.
                var typeSum = paymentsForPaymentType.Sum(p => p.Status == PaymentStatus.Confirmed ? p.Sum : decimal.Zero);
                
                report.FullSum += order.FullSum;
                report.ResultSum += order.ResultSum;
                report.TypeSum += typeSum;
                report.OrdersCount++;
                // An order with two Confirmed plugin-type payments still adds one, not two.
                report.TypeOrdersCount += paymentsForPaymentType.Any(p => p.Status == PaymentStatus.Confirmed) ? 1 : 0;
                
                // The same payments list is used for the order entry, so the per-order TypeSum
                // equals what was added to the session total.
                report.Orders.Add(new SessionOrderReport
                {
                    FullSum = order.FullSum,
                    OrderId = order.Id,
                    ResultSum = order.ResultSum,
                    TypeSum = typeSum,
                    Payments = paymentsReport
                });
            }
        }
        
        private void SendReport(SessionReportRequest request)
        {
            // This check runs outside the try block, so it is the only exception that can escape
            // SendReport.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            try
            {
                client.SendReport(request);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on send report '{request.ReportId}' for session '{request.SessionId}' to server", ex, nameof(SendReport));
            }
        }

        /// <summary>
        /// Releases the client first, then unsubscribes from CafeSessionClosing.
        /// </summary>
        public void Dispose()
        {
            client?.Dispose();
            while(subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }
    }
}
