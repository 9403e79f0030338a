/*
 * Payment outcome for an order: status text, amount paid, amount still unpaid and the crmId.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class PaymentResponse
    {
        public Guid orderId { get; set; }
        public string? status { get; set; }

        public decimal paidAmount { get; set; }
        public decimal unPaid { get; set; }
        public string? crmId { get; set; }
    }
}
