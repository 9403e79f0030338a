/*
 * Payment record with an identifier, a name and a bank payment reference.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class PaymentData
    {
        public Guid id { get; set; }
        public string? name { get; set; }
        public string? bankPaymentId { get; set; }
    }
}
