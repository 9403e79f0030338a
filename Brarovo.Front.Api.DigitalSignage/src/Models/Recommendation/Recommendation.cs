/*
 * Raw recommendation data, with schedule dates, times and discount type kept as strings, plus
 * trigger and recommended product ids, display texts, a file URL and show flags.
 * ActiveRecommendation copies most of these fields but takes its discount type as an enum from its
 * caller.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Models.Recommendation
{
    public class Recommendation
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string DiscountType { get; set; }
        public decimal DiscountValue { get; set; }
        public Guid[] TriggerIds { get; set; }
        public Guid[] RecommendedProductIds { get; set; }
        public string FileUrl { get; set; }
        public string Slogan { get; set; }
        public bool? ShowOnTerminal { get; set; }
        public bool? ShowOnCustomerScreen { get; set; }

        public bool? IsGratitude { get; set; }
        public bool ActiveGratitude { get; set; }
        public string GratitudeText { get; set; }
    }
}
