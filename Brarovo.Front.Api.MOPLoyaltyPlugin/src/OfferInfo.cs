/*
 * Offer details: identifiers, redeemed flag, base64-encoded promotion XML, a generic coupon code,
 * and a local validity window with a threshold in minutes.
 */
using System;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class OfferInfo
    {
        /// <summary>
        /// Идентификатор предложения.
        /// </summary>
        public string OfferId { get; set; }

        /// <summary>
        /// Идентификатор промоушена.
        /// </summary>
        public string PromotionId { get; set; }

        public bool Redeemed { get; set; }

        public string PromotionXmlBase64 { get; set; }

        public string GenericCouponCode { get; set; }

        public DateTime LocalValidFrom { get; set; }

        public DateTime LocalValidThru { get; set; }

        public int ThresholdMinutes { get; set; }
    }
}
