/*
 * Recommendation as prepared for display. The constructor copies the recommendation's id,
 * triggers, texts, discount value and show flags. It takes the file URL, product list, resolved
 * discount type and active-gratitude flag from the caller. Discount id and name come from the
 * configured discount and stay null when there is none.
 */
using System;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.DigitalSignage.Models.Recommendation
{
    public class ActiveRecommendation
    {
        /// <summary>
        /// Leaves every property at its default value.
        /// </summary>
        public ActiveRecommendation() { }

        public ActiveRecommendation(
            Recommendation recommendation,
            IDiscountType configDiscount,
            RecommendedProduct[] products,
            DiscountType discountTypeEnum,
            string fileUrl,
            bool activeGratitude
            )
        {
            // The recommendation must not be null, because it is read without a check.
            Id = recommendation.Id;
            TriggerIds = recommendation.TriggerIds;
            Title = recommendation.Title;
            Slogan = recommendation.Slogan;
            FileUrl = fileUrl;
            DiscountId = configDiscount?.Id;
            DiscountName = configDiscount?.Name;
            // The discount value always comes from the recommendation, not from the configured
            // discount.
            DiscountValue = recommendation.DiscountValue;
            DiscountType = discountTypeEnum;
            Products = products;
            IsGratitude = recommendation.IsGratitude;
            ActiveGratitude = activeGratitude;
            GratitudeText = recommendation.GratitudeText;
            ShowOnCustomerScreen = recommendation.ShowOnCustomerScreen;
            ShowOnTerminal = recommendation.ShowOnTerminal;
        }

        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Slogan { get; set; }
        public string FileUrl { get; set; }
        public Guid? DiscountId { get; set; }
        public decimal DiscountValue { get; set; }
        public DiscountType DiscountType { get; set; }
        public string DiscountName { get; set; }
        public RecommendedProduct[] Products { get; set; }
        public Guid[] TriggerIds { get; set; }

        /// <summary>
        /// These flags are nullable and are copied as they are, so null stays distinct from false.
        /// </summary>
        public bool? ShowOnTerminal { get; set; }
        public bool? ShowOnCustomerScreen { get; set; }
        public bool? IsGratitude { get; set; }
        public bool ActiveGratitude { get; set; }
        public string GratitudeText { get; set; }
    }
}
