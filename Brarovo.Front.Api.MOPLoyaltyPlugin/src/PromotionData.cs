/*
 * Promotion state for an order: QR, parsed promotion, offer, products, ordered item ids, earn and
 * active flags, and a minimum sum. ChequeTaskProcessor reads products from here to find
 * coffee-flagged items.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class PromotionData
    {
        /// <summary>
        /// Продукты, заказанные для данного аббонемента.
        /// </summary>
        public List<Guid> orderItems { get; set; }

        public string qr { get; set; }

        public Promotion promotion { get; set; }

        public OfferInfo offer { get; set; }

        public List<ProductDescription> products { get; set; }

        public bool earn { get; set; }

        public bool active { get; set; }

        public int min_sum { get; set; }
    }
}
