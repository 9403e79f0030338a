/*
 * Request to pay an order: amount, discount, bank payment reference, closing options, an optional
 * station and a flag asking for the order to be blocked.
 */
using System;
using Brarovo.Front.Api.SolbeTia.Models;

namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class PaymentRequest
    {
        public Guid orderId { get; set; }
        public decimal amount { get; set; }
        public decimal discount { get; set; }
        public string? bankPaymentId { get; set; }
        public CloseOptions closeOptions { get; set; }
        public Guid? station { get; set; }
        public bool blockOrder { get; set; }

    }
}
