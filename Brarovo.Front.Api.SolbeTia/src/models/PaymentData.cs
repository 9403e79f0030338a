/*
 * Identifies a payment: a Guid id, a name and a purchase id string.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.models
{
    public class PaymentData
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string sberPurchaseId { get; set; }
    }
}
