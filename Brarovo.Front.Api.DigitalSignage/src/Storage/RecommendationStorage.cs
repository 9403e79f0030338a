/*
 * Holds the current dish recommendations in memory and answers lookups by product id, keeping only
 * those active at the moment of the call. SetData swaps in a new list. Only when that list differs
 * from the previous one does it log a warning for each entry that is inactive right then. Activity
 * is recomputed from the clock on every query, so the same list can give different results at
 * different times of day.
 */
using Brarovo.Front.Api.DigitalSignage.Models.Recommendation;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public class RecommendationStorage
    {
        private List<Recommendation> _items = new List<Recommendation>();

        /// <summary>
        /// A null list is treated as empty. The list is replaced even when HasChanges finds
        /// nothing, so fields it does not compare, such as trigger ids, still take effect; only the
        /// warning log is skipped.
        /// </summary>
        public void SetData(List<Recommendation> recommendations)
        {
            var newItems = recommendations ?? new List<Recommendation>();

            if (!HasChanges(newItems))
            {
                _items = newItems;
                return;
            }

            _items = newItems;

            LogInactiveRecommendations();
        }

        public List<Recommendation> GetAll() => _items;

        public List<Recommendation> FindByTrigger(Guid productId) =>
            _items
                .Where(r => r.TriggerIds?.Contains(productId) == true)
                .Where(IsActive)
                .ToList();

        public List<Recommendation> FindByProductsIds(List<Guid> productIds) =>
            _items
                .Where(r => r.TriggerIds != null && productIds.Any(productId => r.TriggerIds.Contains(productId)))
                .Where(IsActive)
                .ToList();

        public List<Recommendation> FindByRecProductsIds(List<Guid> productIds) =>
            _items
                .Where(r => r.RecommendedProductIds != null && productIds.Any(productId => r.RecommendedProductIds.Contains(productId)))
                .Where(IsActive)
                .ToList();

        /// <summary>
        /// Compares position by position, so the same recommendations in another order count as a
        /// change. A difference in count returns true before any item is read.
        /// </summary>
        private bool HasChanges(List<Recommendation> newItems)
        {
            if (_items.Count != newItems.Count)
                return true;

            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Id != newItems[i].Id)
                    return true;

                if (_items[i].Title != newItems[i].Title)
                    return true;

                if (_items[i].StartDate != newItems[i].StartDate)
                    return true;

                if (_items[i].EndDate != newItems[i].EndDate)
                    return true;

                if (_items[i].StartTime != newItems[i].StartTime)
                    return true;

                if (_items[i].EndTime != newItems[i].EndTime)
                    return true;
            }

            return false;
        }

        private void LogInactiveRecommendations()
        {
            foreach (var item in _items)
            {
                if (!IsActive(item))
                {
                    PluginContext.Log.Warn(
                        $"Recommendation '{item.Title}' (Id={item.Id}) is inactive. " +
                        $"Date: {item.StartDate ?? "null"}–{item.EndDate ?? "null"}, " +
                        $"Time: {item.StartTime ?? "null"}–{item.EndTime ?? "null"}"
                    );
                }
            }
        }

        /// <summary>
        /// Each bound applies only if its string parses; a null or unparsable StartDate, EndDate,
        /// StartTime or EndTime leaves that side open. Dates compare by day and times by time of
        /// day, and both ends are inclusive: with StartTime "09:00" and EndTime "18:00", 18:00 is
        /// active and 18:00:01 is not. Parsing uses the current culture.
        /// </summary>
        private static bool IsActive(Recommendation r)
        {
            DateTime now = DateTime.Now;

            if (DateTime.TryParse(r.StartDate, out DateTime startDate) && now.Date < startDate.Date)
                return false;

            if (DateTime.TryParse(r.EndDate, out DateTime endDate) && now.Date > endDate.Date)
                return false;

            if (TimeSpan.TryParse(r.StartTime, out TimeSpan startTime) && now.TimeOfDay < startTime)
                return false;

            if (TimeSpan.TryParse(r.EndTime, out TimeSpan endTime) && now.TimeOfDay > endTime)
                return false;

            return true;
        }

        /// <summary>
        /// Flattens the trigger ids of all active recommendations into one list, keeping
        /// duplicates.
        /// </summary>
        internal List<Guid> GetTriggers()
        {
            return _items
                .Where(IsActive)
                .Where(x => x.TriggerIds != null)
                .SelectMany(x => x.TriggerIds)
                .ToList()!;
        }
    }
}
