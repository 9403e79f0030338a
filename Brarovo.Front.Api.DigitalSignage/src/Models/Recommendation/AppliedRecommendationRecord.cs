/*
 * Records one application of a recommendation to an order. It links the recommendation to the
 * trigger item and product and to the recommended order item and product. It also holds a snapshot
 * of the active recommendation, an optional group and a dismissed flag. ApplyDismissedFromExisting
 * carries that flag over from older records of the same recommendation and product.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.DigitalSignage.Models.Recommendation
{
    public class AppliedRecommendationRecord
    {
        public AppliedRecommendationRecord() { }

        public AppliedRecommendationRecord(Guid recommendationId,
            Guid? triggerItemId,
            Guid? triggerProductId,
            Guid? recOrderItemId,
            Guid? recProductId,
            bool isGratitude,
            ActiveRecommendation activeRecommendation,
            Guid? groupId = null,
            bool dismissed = false)
        {
            RecommendationId = recommendationId;
            TriggerItemId = triggerItemId;
            TriggerProductId = triggerProductId;
            RecOrderItemId = recOrderItemId;
            RecProductId = recProductId;
            IsGratitude = isGratitude;
            ActiveRecommendation = activeRecommendation;
            GroupId = groupId;
            Dismissed = dismissed;
        }

        public Guid RecommendationId { get; set; }

        public Guid? RecOrderItemId { get; set; }
        public Guid? RecProductId { get; set; }
        public Guid? TriggerProductId { get; set; }
        public Guid? TriggerItemId { get; set; }

        public bool IsGratitude { get; set; }
        /// <summary>
        /// DiscountAmount and AppliedAt aren't set by the constructor, so they start at zero and
        /// null.
        /// </summary>
        public decimal DiscountAmount { get; set; }
        public DateTime? AppliedAt { get; set; }

        public ActiveRecommendation ActiveRecommendation { get; set; }

        public Guid? GroupId { get; set; }

        public bool Dismissed { get; set; } = false;

        /// <summary>
        /// При обновлении AppliedRecommendationRecord из данных сервера — 
        /// переносим Dismissed из существующей записи в новую.
        /// </summary>
        public void ApplyDismissedFromExisting(IEnumerable<AppliedRecommendationRecord> existingRecords)
        {
            // A null list leaves Dismissed unchanged.
            if (existingRecords == null) return;

            // ищем по (RecommendationId + RecProductId)
            var existing = existingRecords.Any(r => r.Dismissed && r.RecommendationId == this.RecommendationId 
                && r.RecProductId == this.RecProductId);

            // Only RecommendationId and RecProductId are compared, and two null RecProductIds
            // count as equal. Dismissed is only ever raised here, never cleared, so a record that
            // is already dismissed stays dismissed even when nothing matches.
            if (existing)
            {
                Dismissed = true;
            }
        }
    }
}
