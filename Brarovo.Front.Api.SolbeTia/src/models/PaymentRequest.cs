/*
 * Request to pay an order: order Guid, decimal amount, bank payment id and CloseOptions.
 * CloseOptions carries the receipt flag, an email, the phine contact string and a QR inclusion
 * flag.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.models
{
    public class PaymentRequest
    {
        public Guid orderId { get; set; }
        public decimal amount { get; set; }
        public string bankPaymentId { get; set; }
        public CloseOptions closeOptions { get; set; }
    }

    public class CloseOptions
    {
        public bool needReceipt { get; set; }
        public string email { get; set; }
        public string phine { get; set; }
        public bool obdatecQrInclude { get; set; }
    }
}
