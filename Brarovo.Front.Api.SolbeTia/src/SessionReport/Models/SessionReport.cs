/*
 * Defines the JSON shape of a closed cafe-session report. Each order has its total, its result
 * sum, the sum confirmed through the plugin's payment type, and every payment made on it. The
 * session holds the same totals summed over its orders. SessionReportRequest copies a filled
 * SessionReport into a BaseReqRespModel so the shared request fields can be set alongside it
 * before it is sent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;

namespace Brarovo.Front.Api.SolbeTia.SessionReport.Models
{
    /// <summary>
    /// One payment of an order; SessionReportManager fills Type with the payment type's name, which
    /// is later matched against the plugin payment type's name.
    /// </summary>
    public class SessionOrderPaymentTypeReport
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        
        [JsonProperty("sum")]
        public decimal Sum { get; set; }
        
        [JsonProperty("status")]
        public PaymentStatus Status { get; set; }
    }

    /// <summary>
    /// Per-order line of the report, where TypeSum counts only the order's Confirmed payments of
    /// the plugin payment type.
    /// </summary>
    public class SessionOrderReport
    {
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        [JsonProperty("resultSum")]
        public decimal ResultSum { get; set; }

        [JsonProperty("fullSum")]
        public decimal FullSum { get; set; }
        
        /// <summary>
        /// Example: payments of 100 Confirmed in another type, 50 Confirmed and 20 not Confirmed in
        /// the plugin type give TypeSum 50.
        /// </summary>
        [JsonProperty("typeSum")]
        public decimal TypeSum { get; set; }
        
        /// <summary>
        /// Holds every payment of the order, whatever its type or status.
        /// </summary>
        [JsonProperty("payments")]
        public List<SessionOrderPaymentTypeReport> Payments { get; set; } = new List<SessionOrderPaymentTypeReport>();
    }

    /// <summary>
    /// Session totals that SessionReportManager adds to order by order, so they start at zero and
    /// match the sums over Orders.
    /// </summary>
    public class SessionReport
    {
        [JsonProperty("reportId")]
        public Guid ReportId { get; set; }
        
        [JsonProperty("sessionId")]
        public Guid SessionId { get; set; }

        [JsonProperty("sessionNumber")]
        public int SessionNumber { get; set; }

        [JsonProperty("openTime")]
        public DateTime OpenTime { get; set; }

        [JsonProperty("closeTime")]
        public DateTime CloseTime { get; set; }

        /// <summary>
        /// Counts every included order, while TypeOrdersCount counts an order once if it has at
        /// least one Confirmed payment of the plugin type.
        /// </summary>
        [JsonProperty("ordersCount")]
        public int OrdersCount { get; set; }
        
        [JsonProperty("typeOrdersCount")]
        public int TypeOrdersCount { get; set; }

        [JsonProperty("fullSum")]
        public decimal FullSum { get; set; }

        [JsonProperty("resultSum")]
        public decimal ResultSum { get; set; }
        
        [JsonProperty("typeSum")]
        public decimal TypeSum { get; set; }

        [JsonProperty("orders")]
        public List<SessionOrderReport> Orders { get; set; } = new List<SessionOrderReport>();
    }

    /// <summary>
    /// Request form of SessionReport, built only after the report is complete, since scalar totals
    /// are copied at construction.
    /// </summary>
    public class SessionReportRequest : BaseReqRespModel
    {
        [JsonProperty("reportId")]
        public Guid ReportId { get; set; }
        
        [JsonProperty("sessionId")]
        public Guid SessionId { get; set; }

        [JsonProperty("sessionNumber")]
        public int SessionNumber { get; set; }

        [JsonProperty("openTime")]
        public DateTime OpenTime { get; set; }

        [JsonProperty("closeTime")]
        public DateTime CloseTime { get; set; }

        [JsonProperty("ordersCount")]
        public int OrdersCount { get; set; }
        
        [JsonProperty("typeOrdersCount")]
        public int TypeOrdersCount { get; set; }

        [JsonProperty("fullSum")]
        public decimal FullSum { get; set; }

        [JsonProperty("resultSum")]
        public decimal ResultSum { get; set; }
        
        [JsonProperty("typeSum")]
        public decimal TypeSum { get; set; }

        /// <summary>
        /// The initializer's empty list is replaced in the constructor by the report's own list, so
        /// both objects then share one Orders list.
        /// </summary>
        [JsonProperty("orders")]
        public List<SessionOrderReport> Orders { get; set; } = new List<SessionOrderReport>();

        public SessionReportRequest(SessionReport report)
        {
            // A null report is rejected here before any field is read.
            if (report == null)
            {
                throw new ArgumentNullException(nameof(report));
            }
            
            ReportId = report.ReportId;
            SessionId = report.SessionId;
            SessionNumber = report.SessionNumber;
            OpenTime = report.OpenTime;
            CloseTime = report.CloseTime;
            // Assigns the list reference, so orders added to the report afterwards also appear in
            // the request.
            Orders = report.Orders;
            OrdersCount = report.OrdersCount;
            TypeOrdersCount = report.TypeOrdersCount;
            FullSum = report.FullSum;
            ResultSum = report.ResultSum;
            TypeSum = report.TypeSum;
        }
    }
}
