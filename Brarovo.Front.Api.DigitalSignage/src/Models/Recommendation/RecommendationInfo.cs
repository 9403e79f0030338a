/*
 * Read-only view of one recommendation paired with one product: ids, texts, discount details and
 * the product's name, price, image and stop-list flag. The setters are internal, so only code in
 * this assembly can fill it. DiscountId and DiscountName are typed as object.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Models.Recommendation
{
    public class RecommendationInfo
    {
        public Guid Id { get; internal set; }

        public string Title { get; internal set; }
        public string Slogan { get; internal set; }

        public string FileUrl { get; internal set; }

        public object DiscountId { get; internal set; }
        public object DiscountName { get; internal set; }
        public DiscountType DiscountType { get; internal set; }
        public decimal DiscountValue { get; internal set; }

        public Guid ProductId { get; internal set; }
        public string ProductName { get; internal set; }

        public decimal ProductPrice { get; internal set; }
        public string ProductImage { get; internal set; }
        public bool InStopList { get; internal set; }
    }
}
