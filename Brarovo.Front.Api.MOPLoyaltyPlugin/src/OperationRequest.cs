/*
 * Request body naming an order, a QR string and the ids of the order items involved.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class OperationRequest
    {
        public Guid orderId { get; set; }

        public string qr { get; set; }

        public List<Guid> orderItems { get; set; }
    }
}
