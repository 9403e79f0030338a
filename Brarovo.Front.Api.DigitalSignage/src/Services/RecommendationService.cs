using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Models.Recommendation;
using Brarovo.Front.Api.DigitalSignage.Settings;
using Brarovo.Front.Api.DigitalSignage.Storage;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    /// <summary>
    /// Per-order data is not held in fields; it lives in ActiveRecommendationStorage keyed by order
    /// id and is read again by most methods, so helpers that save their own copy force callers to
    /// reload before continuing.
    /// </summary>
    internal sealed class RecommendationService : IDisposable
    {
        /// <summary>
        /// Configured recommendation definitions, queried by trigger product, by recommended
        /// product, or as a whole list when deciding whether the discount still has a valid pair.
        /// </summary>
        private readonly RecommendationStorage _recommendationStorage;
        /// <summary>
        /// Per-order lists of applied recommendation records; every write here goes through
        /// SaveAndLog.
        /// </summary>
        private readonly ActiveRecommendationStorage _activeRecommendationStorage;
        /// <summary>
        /// Images looked up by product number for recommended products and for the recommendation's
        /// file url.
        /// </summary>
        private readonly ImagesStorage _imagesStorage;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Fallback image used both for a single product without an image and when no recommended
        /// product has one.
        /// </summary>
        private readonly string _defaultImage;
        /// <summary>
        /// Read once in the constructor, so a later change to the setting is not seen by this
        /// instance.
        /// </summary>
        private readonly bool _logPerformance;

        /// <summary>
        /// Filled on the first successful lookup and never cleared; a failed or empty lookup leaves
        /// it null, so the lookup is repeated on each later call until the discount type is found.
        /// </summary>
        private IDiscountType _cachedRecommendationDiscountType;
        /// <summary>
        /// Set to 1 by CheckAndRemoveRecommendationDiscount just before removing the discount and
        /// reset to 0 about two seconds after the last removal; while it is 1, ComputeScreenUpdate
        /// skips the removal check. Always accessed through Interlocked.
        /// </summary>
        private int _isRemovingDiscount = 0;
        /// <summary>
        /// Re-entry guard for TryApplyRecommendationDiscount: claimed with CompareExchange 0 to 1
        /// on entry and released in its finally block.
        /// </summary>
        private int _isApplyingDiscount = 0;
        /// <summary>
        /// Passed to AuthenticateByPin to obtain credentials for every discount edit this class
        /// performs.
        /// </summary>
        private const string RecommendationOperationPin = "<operation-pin>";

        public RecommendationService(
            RecommendationStorage recommendationStorage,
            ActiveRecommendationStorage activeRecommendationStorage,
            ImagesStorage imagesStorage,
            AppSettings appSettings,
            string defaultImage)
        {
            // Every argument is required; a null one throws ArgumentNullException before any field
            // is used.
            _recommendationStorage = recommendationStorage ?? throw new ArgumentNullException(nameof(recommendationStorage));
            _activeRecommendationStorage = activeRecommendationStorage ?? throw new ArgumentNullException(nameof(activeRecommendationStorage));
            _imagesStorage = imagesStorage ?? throw new ArgumentNullException(nameof(imagesStorage));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _defaultImage = defaultImage ?? throw new ArgumentNullException(nameof(defaultImage));
            _logPerformance = appSettings.LogPerformance;
        }

        /// <summary>
        /// Marks every matching record that is not yet dismissed, so one call can dismiss several
        /// slots of the same recommendation and recommended product, for example one per trigger
        /// unit. Dismissed records are later excluded by
        /// FilterAlreadySoldOrDismissedRecommendations and FilterRecommendationsForCashier.
        /// </summary>
        public void RecordDismissed(Guid orderId, Guid recommendationId, Guid recommendedProductId)
        {
            var records = _activeRecommendationStorage.GetData(orderId);
            bool found = false;
            // A record matches only when recommendation, recommended product and non-dismissed
            // state all agree; the trigger item is not compared.
            foreach (var r in records)
            {
                if (r.RecommendationId == recommendationId && !r.Dismissed &&
                    r.RecProductId == recommendedProductId)
                {
                    r.Dismissed = true;
                    found = true;
                }
            }
            // With no match nothing is saved, so storage and the applied-records log stay
            // untouched.
            if (!found)
            {
                PluginContext.Log.Info($"RecordDismissed: no records found for rec={recommendationId}, order={orderId}.");
                return;
            }
            SaveAndLog(orderId, records);
            PluginContext.Log.Info($"RecordDismissed: rec={recommendationId} marked as dismissed for order={orderId}. recommendedProductId {recommendedProductId}");
        }

        #region FO events

        /// <summary>
        /// Runs when an order item is added. Returns without work unless both the order id and the
        /// added item's product id are known. Only records are built here; the discount itself is
        /// applied later from ComputeScreenUpdate.
        /// </summary>
        public void ManageDiscounts(Guid? orderId, OrderItem addedItem, IEnumerable<IOrderProductItem> products)
        {
            if (addedItem?.ProductId == null || orderId == null)
                return;

            // Quantities are summed per product across all passed lines, for example two lines of
            // one product with amounts 1 and 2 give 3.
            var productsQtyByIds = GetProductInfo(products);

            BuildActiveRecommendation(orderId.Value, addedItem, productsQtyByIds, products);
        }

        /// <summary>
        /// Returns null when there is no order; otherwise a result that either clears the screen or
        /// carries the recommendations to show. addedItem is null for a deletion event, and
        /// addedProductId is default when no product was added, in which case the records are not
        /// filtered by product.
        /// </summary>
        public RecommendationScreenUpdate ComputeScreenUpdate(
            OrderItem addedItem,
            HashSet<Guid> itemsIds,
            Guid addedProductId,
            IOrder currentOrder,
            ActiveRecommendation[] currentScreenRecommendations)
        {
            if (currentOrder == null)
                return null;

            var result = new RecommendationScreenUpdate();

            // CompareExchange with equal values is an atomic read. The removal check is skipped
            // for about two seconds after a removal so that the order edits caused by the removal
            // do not trigger another check.
            if (Interlocked.CompareExchange(ref _isRemovingDiscount, 0, 0) == 0)
            {
                CheckAndRemoveRecommendationDiscount(currentOrder);
            }

            // Besides selecting records, this call may apply the discount and stamp AppliedAt on
            // completed pairs as a side effect.
            var currentOrderRecs = GetRelevantRecommendationRecords(addedProductId, currentOrder);

            // Clears when nothing relevant is open, or when a deletion removed every trigger of a
            // recommendation currently on screen.
            if (!currentOrderRecs.Any() || RemovedTriggerClearsRecs(addedItem, itemsIds, currentScreenRecommendations))
            {
                return BuildClearResult(result);
            }

            // With no added product the record list was not filtered, so a non-empty list reaches
            // here and an empty recommendation list is returned without ShouldClear, leaving the
            // screen as it is.
            if (addedProductId == default || currentOrderRecs == null)
            {
                result.Recommendations = new List<ActiveRecommendation>();
                return result;
            }

            // Only the group created by the most recent build call is shown, so older groups do
            // not reappear next to newer ones.
            var recommendations = GetRecommendationsFromLatestGroup(currentOrderRecs);
            recommendations = FilterAlreadySoldOrDismissedRecommendations(recommendations, currentOrder.Id);

            if (!recommendations.Any())
            {
                return BuildClearResult(result);
            }

            // Gratitude handling and per-screen filtering happen inside; the full list is still
            // returned in Recommendations.
            return BuildScreenUpdateResult(result, recommendations, currentOrder.Id);
        }

        /// <summary>
        /// Exclusion is by recommendation id, so one sold pair hides the whole recommendation even
        /// when it was opened by another trigger. A record counts as sold when it is not dismissed,
        /// has both trigger and recommended items, and is either applied or not an active
        /// gratitude; any dismissed record also excludes its recommendation. Example: records for
        /// R1 complete and applied, and R2 dismissed, turn a list of R1, R2, R3 into just R3.
        /// </summary>
        private List<ActiveRecommendation> FilterAlreadySoldOrDismissedRecommendations(List<ActiveRecommendation> recommendations, Guid orderId)
        {
            var records = _activeRecommendationStorage.GetData(orderId);
            var alreadySoldIds = records
                .Where(r => !r.Dismissed && r.TriggerItemId != null && r.RecOrderItemId != null &&
                            (r.AppliedAt != null || !r.ActiveRecommendation.ActiveGratitude))
                .Select(r => r.RecommendationId)
                .ToHashSet();
            var dismissedIds = records
                .Where(r => r.Dismissed)
                .Select(r => r.RecommendationId)
                .ToHashSet();
            var excludedIds = new HashSet<Guid>(alreadySoldIds);
            excludedIds.UnionWith(dismissedIds);
            // Returns the same list instance when nothing is excluded; otherwise a new filtered
            // list.
            if (!excludedIds.Any())
                return recommendations;
            var filtered = recommendations.Where(r => !excludedIds.Contains(r.Id)).ToList();
            if (filtered.Count != recommendations.Count)
                PluginContext.Log.Info($"FilterAlreadySoldOrDismissedRecommendations: removed {recommendations.Count - filtered.Count} already-sold or dismissed recommendation(s) from display list.");
            return filtered;
        }

        private List<AppliedRecommendationRecord> GetRelevantRecommendationRecords(Guid addedProductId, IOrder currentOrder)
        {
            // Records are read fresh from storage for this order.
            var currentOrderRecs = GetAppliedRecommendationRecords(currentOrder.Id);

            // Deletion events and screen refreshes without an added product get every record back,
            // unfiltered and without discount processing.
            if (addedProductId == default)
                return currentOrderRecs;

            // May apply the discount and replace the list with the reloaded, freshly stamped
            // records.
            currentOrderRecs = ProcessFulfilledRecommendations(currentOrderRecs, addedProductId, currentOrder);

            // Keeps open records where the added product completes the recommended half of a
            // record that already has a trigger item, where it is the trigger of a record still
            // waiting for a recommended item, or where it is the trigger of an active gratitude.
            return currentOrderRecs
                .Where(x => x.AppliedAt == null && (x.RecProductId == addedProductId && x.TriggerItemId != null ||
                                                   x.TriggerProductId == addedProductId && x.RecOrderItemId == null ||
                                                   x.TriggerProductId == addedProductId &&
                                                   (x.ActiveRecommendation?.ActiveGratitude ?? false)))
                .ToList();
        }

        private static RecommendationScreenUpdate BuildClearResult(RecommendationScreenUpdate result)
        {
            // ShouldClear and ForceUpdate are set together so the screen is emptied even if it
            // thinks nothing changed.
            PluginContext.Log.Info("Clear");
            result.ShouldClear = true;
            result.ForceUpdate = true;
            result.Recommendations = new List<ActiveRecommendation>();
            return result;
        }

        private static List<ActiveRecommendation> GetRecommendationsFromLatestGroup(List<AppliedRecommendationRecord> currentOrderRecs)
        {
            // Reverse puts the newest record first and GroupBy keeps first-appearance order, so
            // First() is the group of the last stored record that has an ActiveRecommendation.
            // Example: records A(g1), B(g1), C(g2) give the group of C. Records without a group id
            // form one shared group.
            return currentOrderRecs
                .Where(x => x.ActiveRecommendation != null)
                .Reverse()
                .GroupBy(x => x.GroupId)
                .First()
                .Select(x => x.ActiveRecommendation)
                .ToList();
        }

        private RecommendationScreenUpdate BuildScreenUpdateResult(
            RecommendationScreenUpdate result,
            List<ActiveRecommendation> recommendations,
            Guid currentOrderId)
        {
            // Any active gratitude takes priority over regular recommendations on the customer
            // screen.
            var activeGratitudes = recommendations.Where(x => x.ActiveGratitude).ToList();
            if (activeGratitudes.Any())
            {
                return BuildGratitudeResult(result, recommendations, activeGratitudes, currentOrderId);
            }

            // When the list is empty the result keeps the list and sets nothing else, so the
            // screen is not forced to update.
            if (recommendations.Any())
            {
                return BuildCustomerScreenResult(result, recommendations);
            }

            result.Recommendations = recommendations;
            return result;
        }

        private RecommendationScreenUpdate BuildGratitudeResult(
            RecommendationScreenUpdate result,
            List<ActiveRecommendation> recommendations,
            List<ActiveRecommendation> activeGratitudes,
            Guid currentOrderId)
        {
            // Gratitudes already stamped by MarkGratitudesAsShown on an earlier update are left
            // out, so each gratitude reaches the screen once per order.
            var alreadyAppliedIds = _activeRecommendationStorage.GetData(currentOrderId)
                .Where(r => r.AppliedAt != null && (r.ActiveRecommendation?.ActiveGratitude ?? false))
                .Select(r => r.RecommendationId)
                .ToHashSet();

            var shownGratitudes = activeGratitudes
                .Where(gr => !alreadyAppliedIds.Contains(gr.Id))
                .ToList();

            // Only the fresh gratitudes go to the screen; regular recommendations stay in
            // Recommendations but are not shown this time.
            if (shownGratitudes.Any())
            {
                // Stamping happens before returning, so the next update falls through to the
                // non-gratitude branch.
                MarkGratitudesAsShown(shownGratitudes, currentOrderId);
                result.ScreenRecommendations = shownGratitudes.ToArray();
                result.ForceUpdate = true;
                result.Recommendations = recommendations;
                return result;
            }

            PluginContext.Log.Info("Gratitude skipped: already applied for this order.");

            // When there is nothing else to show, the result is returned without
            // ScreenRecommendations, Recommendations or ForceUpdate being set.
            var nonGratitudeRecs = recommendations.Where(r => !r.ActiveGratitude).ToList();
            if (nonGratitudeRecs.Any())
            {
                PluginContext.Log.Info("Showing non-gratitude recommendations to customer.");
                result.ScreenRecommendations = nonGratitudeRecs.ToArray();
                result.ForceUpdate = true;
                result.Recommendations = recommendations;
            }

            return result;
        }

        private RecommendationScreenUpdate BuildCustomerScreenResult(
            RecommendationScreenUpdate result,
            List<ActiveRecommendation> recommendations)
        {
            PluginContext.Log.Info("Showing all customer screen recommendations.");
            // Recommendations for the terminal only stay in Recommendations but are left off the
            // customer screen.
            result.ScreenRecommendations = recommendations
                .Where(x => x.ShowOnCustomerScreen == true || x.ActiveGratitude)
                .ToArray();
            result.ForceUpdate = true;
            result.Recommendations = recommendations;
            return result;
        }

        private void MarkGratitudesAsShown(List<ActiveRecommendation> shownGratitudes, Guid orderId)
        {
            // AppliedAt is used here as a shown stamp for gratitudes rather than as a discount
            // stamp.
            var shownIds = new HashSet<Guid>(shownGratitudes.Select(g => g.Id));
            var records = _activeRecommendationStorage.GetData(orderId);
            var updated = false;

            foreach (var record in records)
            {
                // Only open gratitude records whose active recommendation is still flagged as a
                // gratitude and whose recommendation was just shown are stamped.
                if (record.AppliedAt == null && record.IsGratitude
                    && (record.ActiveRecommendation?.ActiveGratitude ?? false)
                    && shownIds.Contains(record.RecommendationId))
                {
                    // Local time is stored; LogAppliedRecords prints it as hours, minutes, seconds
                    // and milliseconds.
                    record.AppliedAt = DateTime.Now;
                    updated = true;
                    PluginContext.Log.Info(
                        $"Gratitude marked as shown: rec={record.RecommendationId}");
                }
            }

            // Nothing is written when no record changed.
            if (updated)
            {
                SaveAndLog(orderId, records);
            }
        }

        /// <summary>
        /// Detects the case when a trigger item was just DELETED from the order.
        /// </summary>
        private static bool RemovedTriggerClearsRecs(OrderItem addedItem, HashSet<Guid> itemsIds, ActiveRecommendation[] currentScreenRecommendations)
        {
            // True only on a deletion event (addedItem is null). A shown regular recommendation
            // clears the screen when none of its trigger ids remains in itemsIds; a shown
            // gratitude clears it only when neither a trigger nor one of its offered products
            // remains. Example: screen shows a recommendation triggered by P1, and itemsIds now
            // holds only P2, so the result is true. A null screen list gives false.
            return addedItem == null &&
                   (currentScreenRecommendations?.Any(rec =>
                        !rec.ActiveGratitude && !(rec.TriggerIds?.Any(tid => itemsIds.Contains(tid)) == true)) == true
                    || currentScreenRecommendations?.Any(rec =>
                        rec.ActiveGratitude &&
                        !(rec.TriggerIds?.Any(tid => itemsIds.Contains(tid)) == true) &&
                        !(rec.Products?.Any(p => itemsIds.Contains(p.Id)) == true)) == true);
        }

        /// <summary>
        /// Returns null rather than an empty list when nothing passes. Without an order id,
        /// dismissed records are not consulted.
        /// </summary>
        public List<ActiveRecommendation> FilterRecommendationsForCashier(List<ActiveRecommendation> recommendations, Guid addedProductId, Guid? orderId = null)
        {
            // Gather dismissed recommendation IDs for the order so the cashier
            // terminal sees the same hide-after-dismiss behavior as the customer screen.
            HashSet<Guid> dismissedIds = null;
            if (orderId != null)
            {
                var records = _activeRecommendationStorage.GetData(orderId.Value);
                dismissedIds = new HashSet<Guid>(
                    records.Where(r => r.Dismissed).Select(r => r.RecommendationId));
                if (dismissedIds.Any())
                    PluginContext.Log.Info($"FilterRecommendationsForCashier: {dismissedIds.Count} dismissed recommendation(s) excluded for order={orderId.Value}.");
            }
            // Gratitudes never go to the terminal; a recommendation needs the added product among
            // its trigger ids and ShowOnTerminal set to true.
            var result = recommendations.Where(x =>
                !x.ActiveGratitude &&
                x.TriggerIds?.Contains(addedProductId) == true &&
                x.ShowOnTerminal == true &&
                (dismissedIds == null || !dismissedIds.Contains(x.Id))
            ).ToList();

            if (!result.Any()) return null;

            return result;
        }

        public List<ActiveRecommendation> FilterRecommendationsOnlyForClient(ActiveRecommendation[] recommendations, Guid? addedProductId = null)
        {
            // Picks recommendations meant for the customer screen only. With no product id, every
            // such recommendation with trigger ids passes; with one, the product must be among its
            // triggers. Returns null when nothing passes.
            var result = recommendations.Where(x =>
                !x.ActiveGratitude &&
                x.TriggerIds != null &&
                (!addedProductId.HasValue || x.TriggerIds.Contains(addedProductId.Value)) &&
                x.ShowOnTerminal == false &&
                x.ShowOnCustomerScreen == true
            ).ToList();

            if (!result.Any()) return null;

            return result;
        }

        public void FixAppliedRecordsByDeletedItems(Guid orderId, Guid removedItemId)
        {
            // An order without records returns here without saving.
            var records = _activeRecommendationStorage.GetData(orderId);
            if (!records.Any())
                return;

            var countBefore = records.Count;
            // The whole record goes when the removed item was either its trigger or its
            // recommended item, so the other half of that pair is dropped too.
            records.RemoveAll(r => r.TriggerItemId == removedItemId || r.RecOrderItemId == removedItemId);
            var removedCount = countBefore - records.Count;

            if (removedCount > 0)
            {
                PluginContext.Log.Info($"FixAppliedRecordsByDeletedItems: removed {removedCount} stale record(s) for order {orderId}, removedItemId={removedItemId}.");
            }

            // Saves even when nothing was removed, which rewrites the list and logs it again.
            SaveAndLog(orderId, records);
        }

        #endregion

        #region Recommendation discount

        /// <summary>
        /// Resolves the configured recommendation discount type by name.
        /// The result is cached once it has been found.
        /// </summary>
        private IDiscountType GetRecommendationDiscountType()
        {
            // The cached value is returned without checking whether the discount type has since
            // been deleted or deactivated.
            if (_cachedRecommendationDiscountType != null)
                return _cachedRecommendationDiscountType;

            // Empty or whitespace names are logged as a warning and give null without querying the
            // discount types.
            var discountName = _appSettings.RecommendationDiscountName;
            if (string.IsNullOrWhiteSpace(discountName))
            {
                PluginContext.Log.Warn("RecommendationDiscountName is not configured.");
                return null;
            }
            try
            {
                // The name comparison is exact and case-sensitive, and only the first discount
                // type that is neither deleted nor inactive is taken.
                _cachedRecommendationDiscountType = PluginContext.Operations.GetDiscountTypes()
                    .FirstOrDefault(x => x.Name == discountName && !x.Deleted && x.IsActive);

                if (_cachedRecommendationDiscountType != null)
                    PluginContext.Log.Info($"Resolved recommendation discount: '{_cachedRecommendationDiscountType.Name}' (Id={_cachedRecommendationDiscountType.Id})");
                else
                    PluginContext.Log.Warn($"Recommendation discount '{discountName}' not found in braratro.");
            }
            catch (Exception ex)
            {
                // A failed query is logged and null is returned, leaving the cache empty so the
                // next call tries again.
                PluginContext.Log.Error($"Failed to resolve recommendation discount '{discountName}': {ex.Message}");
            }
            return _cachedRecommendationDiscountType;
        }

        public void CheckAndRemoveRecommendationDiscount(IOrder currentOrder)
        {
            try
            {
                // No configured discount type means nothing to remove.
                var discType = GetRecommendationDiscountType();
                if (discType == null) return;

                // The order is reloaded by id so the check sees its current discounts and items
                // rather than the passed snapshot.
                IOrder updatedOrder = PluginContext.Operations
                    .GetOrderById(currentOrder.Id);

                // Orders without the recommendation discount return here, so no edit is attempted.
                if (!updatedOrder.Discounts
                    .Any(d => d.DiscountType.Id == discType.Id))
                    return;

                // Collect product ids of the order's non-deleted items
                var existingProducts = updatedOrder.Items
                    .OfType<IOrderProductItem>()
                    .Where(x => x.DeletionMethod == null)
                    .Select(x => x.Product.Id)
                    .ToHashSet();

                // Load all configured recommendation pairs
                var allRecs = _recommendationStorage.GetAll();

                // Check each recommendation pair
                if (!HasValidPair(existingProducts, allRecs))
                {
                    // Reached when no configured recommendation still has a trigger and a
                    // recommended product among the order's items. Example: a recommendation
                    // triggered by A recommends B, and B was deleted from an order holding A, so
                    // the discount is removed.
                    PluginContext.Log.Info($"Recommendation discount conditions no longer met for order {currentOrder.Id}. Removing discount.");

                    // Guard order modifications
                    Interlocked.Exchange(ref _isRemovingDiscount, 1);
                    // The flag was set before the removal, so any update arriving during or just
                    // after the edit skips this check.
                    try
                    {
                        RemoveRecommendationDiscount(currentOrder.Id);
                    }
                    finally
                    {
                        // Each removal cancels the previous timer; because the continuation only
                        // runs when the delay completes, a cancelled timer does not reset the
                        // flag, which stays 1 until two seconds after the last removal.
                        _removingDiscountResetCts?.Cancel();
                        _removingDiscountResetCts = new CancellationTokenSource();
                        var cts = _removingDiscountResetCts;

                        Task.Delay(2000, cts.Token).ContinueWith(_ =>
                            Interlocked.Exchange(ref _isRemovingDiscount, 0),
                            TaskContinuationOptions.OnlyOnRanToCompletion);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a screen update carries on without the
                // removal.
                PluginContext.Log.Error("CheckAndRemoveRecommendationDiscount error: " + ex.Message);
            }
        }

        private static bool HasValidPair(HashSet<Guid> orderProductIds, List<Recommendation> allRecs)
        {
            // Only presence is checked: one trigger and one recommended product of the same
            // recommendation, with no regard to quantities or to which items were actually paired.
            // Recommendations with a null or empty trigger or recommended list never count.
            return allRecs.Any(rec =>
                rec.TriggerIds != null && rec.TriggerIds.Any() &&
                rec.RecommendedProductIds != null && rec.RecommendedProductIds.Any() &&
                rec.TriggerIds.Any(tid => orderProductIds.Contains(tid)) &&
                rec.RecommendedProductIds.Any(rid => orderProductIds.Contains(rid)));
        }

        /// <summary>
        /// Removes the recommendation discount from the current order.
        /// </summary>
        private void RemoveRecommendationDiscount(Guid orderId)
        {
            // Errors, including a failed authentication or edit, are logged and swallowed.
            try
            {
                var discountType = GetRecommendationDiscountType();
                if (discountType == null)
                    return;

                // The edit works on the current order supplied by the callback; orderId is used
                // only in the log line.
                PluginContext.Operations.TryEditCurrentOrder(x =>
                {
                    // Credentials come from the order editor here, unlike
                    // TryApplyRecommendationDiscount, which authenticates through
                    // PluginContext.Operations.
                    var cred = x.Item2.AuthenticateByPin(RecommendationOperationPin);

                    // Flexible-sum discounts are cleared with an empty list of item and amount
                    // pairs; other discounts with an empty list of items.
                    if (discountType.DiscountByFlexibleSum)
                        x.Item2.ChangeSelectiveDiscount(
                            new List<(Guid, decimal)>(), x.Item1, discountType, cred);
                    else
                        x.Item2.ChangeSelectiveDiscount(x.Item1, discountType,
                            new List<IOrderProductItem>(), null, null, cred);
                });

                PluginContext.Log.Info($"Removed recommendation discount '{discountType.Name}' from order {orderId}.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Failed to remove recommendation discount from order {orderId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies the recommendation discount to the complete trigger/recommended pairs of the order.
        /// Retries once when the order was modified concurrently.
        /// </summary>
        private void TryApplyRecommendationDiscount(Guid orderId, out bool isSuccess)
        {
            // isSuccess becomes true only when AddDiscount returns without throwing, even if it
            // found no pairs and changed nothing; ProcessFulfilledRecommendations stamps records
            // on that basis.
            isSuccess = false;

            // A concurrent or nested call leaves isSuccess false and does not wait for the running
            // one.
            if (Interlocked.CompareExchange(ref _isApplyingDiscount, 1, 0) != 0)
            {
                PluginContext.Log.Info("TryApplyRecommendationDiscount: skip re-entry.");
                return;
            }

            try
            {
                var discountType = GetRecommendationDiscountType();
                if (discountType == null)
                {
                    PluginContext.Log.Warn("Recommendation discount not configured or not found in braratro.");
                    return;
                }

                // Without selective application the per-item amounts could not be set, so nothing
                // is attempted.
                if (!discountType.CanApplySelectively)
                {
                    PluginContext.Log.Warn($"Cannot apply discount selectively: {discountType.Name}");
                    return;
                }

                if (discountType.Deleted || !discountType.IsActive)
                {
                    PluginContext.Log.Warn($"Recommendation discount '{discountType.Name}' is inactive or deleted.");
                    return;
                }

                // A failed authentication falls into the general catch and is only logged.
                var credentials = PluginContext.Operations.AuthenticateByPin(RecommendationOperationPin);
                AddDiscount(orderId, discountType, credentials);
                isSuccess = true;
                return;
            }
            catch (EntityModifiedException)
            {
                // A concurrent modification gets exactly one more attempt, which repeats only the
                // null check on the discount type and not the selective, deleted or active checks.
                try
                {
                    var discountType = GetRecommendationDiscountType();
                    if (discountType != null)
                    {
                        var credentials = PluginContext.Operations.AuthenticateByPin(RecommendationOperationPin);
                        AddDiscount(orderId, discountType, credentials);
                        isSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("Failed to apply recommendation discount on retry: " + ex.Message);
                }
                return;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Failed to apply recommendation discount: " + ex.Message);
                return;
            }
            finally
            {
                // The guard is released on every path, including the retry and the early returns.
                Interlocked.Exchange(ref _isApplyingDiscount, 0);
            }
        }

        private void AddDiscount(Guid orderId, IDiscountType discountType, ICredentials credentials)
        {
            // The order is fetched by id only to collect its items and amounts; the edit below
            // acts on the current order from the callback.
            var order = PluginContext.Operations.GetOrderById(orderId);

            // Deleted lines are ignored, so their quantities cannot receive a discount.
            var orderProducts = order.Items
                ?.OfType<IOrderProductItem>()
                .Where(item => item.DeletionMethod == null)
                .ToList();

            if (orderProducts == null || !orderProducts.Any())
                return;

            var appliedRecords = _activeRecommendationStorage.GetData(orderId);
            // Only complete pairs, with both trigger and recommended items filled, earn a
            // discount; applied and dismissed records are not filtered out here.
            var packedPairRecs = appliedRecords
                .Where(x => x.RecOrderItemId != null && x.TriggerItemId != null)
                .ToList();
            if (!packedPairRecs.Any())
                return;

            PluginContext.Operations.TryEditCurrentOrder(x =>
            {
                // When the current order is not the one this discount was computed for, nothing is
                // changed.
                if (orderId != x.Item1.Id)
                {
                    PluginContext.Log.Warn(
                        $"Order changed during discount application. " +
                        $"Expected orderId={orderId}, actual orderId={x.Item1.Id}. " +
                        $"Aborting discount application.");
                    return;
                }

                var session = x.Item2.CreateEditSession();

                // Decides between resetting an existing discount and adding a new one.
                var hasDiscount = x.Item1.Discounts.Any(d => d.DiscountType.Id == discountType.Id);

                if (discountType.DiscountByFlexibleSum)
                {
                    var selectiveDiscounts = new List<(Guid itemId, decimal discountValue)>();
                    var uniqueProductIds = new HashSet<Guid>();

                    foreach (var product in orderProducts)
                    {
                        var amount = product.Amount;

                        // Each line takes at most as many pair records as its amount, truncated to
                        // an integer, and taken records are removed from packedPairRecs so no pair
                        // is counted for two lines. Example: amount 1.5 takes one record.
                        foreach (var ap in packedPairRecs
                            .Where(ap => ap.RecProductId == product.Product.Id)
                            .Take((int)amount)
                            .ToList())
                        {
                            packedPairRecs.Remove(ap);

                            var isPercent = ap.ActiveRecommendation.DiscountType == DiscountType.Percent;

                            uniqueProductIds.Add(product.Id);

                            var price = product.Price;
                            // Percent values are taken from product.Price, fixed values are used
                            // as is. Example: price 200 and two 10 percent pairs on the same line
                            // give 20 plus 20, so 40 for that line.
                            var discountAmount = isPercent
                                ? price * ap.ActiveRecommendation.DiscountValue / 100m
                                : ap.ActiveRecommendation.DiscountValue;

                            // Zero amounts are skipped so the line is not added with a zero
                            // discount.
                            if (discountAmount == 0m)
                                continue;

                            // Several pairs on the same line add up into one entry, since each
                            // line appears once in the selective list.
                            var existingIdx = selectiveDiscounts.FindIndex(d =>
                                d.itemId == product.Id);

                            if (existingIdx >= 0)
                            {
                                var existing = selectiveDiscounts[existingIdx];
                                selectiveDiscounts[existingIdx] = (existing.itemId, existing.discountValue + discountAmount);
                            }
                            else
                            {
                                selectiveDiscounts.Add((product.Id, discountAmount));
                            }
                        }
                    }

                    var result = selectiveDiscounts;
                    if (!result.Any())
                        return;

                    // The total of all per-line amounts becomes the flexible sum of a newly added
                    // discount.
                    var flexibleSum = result.Sum(d => d.discountValue);

                    if (hasDiscount)
                    {
                        // Order already has the configured discount type: reset and reapply the selective amounts.
                        session.ChangeSelectiveDiscount(new List<(Guid, decimal)>(), x.Item1, discountType);
                        // Clearing first and then setting replaces the previous per-line amounts
                        // instead of adding to them.
                        session.ChangeSelectiveDiscount(result, x.Item1, discountType);
                        PluginContext.Log.Info($"Update selective discount to {result.Count} product(s), flexibleSum={flexibleSum}");
                    }
                    else
                    {
                        // A new discount is created with the total sum and then spread over the
                        // lines by the selective change.
                        session.AddFlexibleSumDiscount(flexibleSum, discountType, x.Item1);
                        session.ChangeSelectiveDiscount(result, x.Item1, discountType);
                        PluginContext.Log.Info($"Add flexibleSum discount={flexibleSum}, update selective discount to {result.Count} product(s)");
                    }

                    if (_logPerformance)
                        PluginContext.Log.Info($"Applied discount to {result.Count} product(s), flexibleSum={flexibleSum}");
                }
                else
                {
                    // Non-flexible discounts go to every line whose product is the recommended
                    // product of any complete pair, without per-line amounts or counts.
                    var products = orderProducts
                        .Where(p => packedPairRecs.Any(ap => ap.RecProductId == p.Product.Id))
                        .ToList();
                    if (!products.Any())
                        return;

                    if (!hasDiscount)
                        session.AddDiscount(discountType, x.Item1);

                    session.ChangeSelectiveDiscount(x.Item1, discountType, products, null, null);
                }

                // Submitting is skipped when the session recorded no change, for example when the
                // same selection is set again.
                if (!session.HasChanges)
                    return;

                // A concurrent change can make this throw EntityModifiedException, which
                // TryApplyRecommendationDiscount catches to retry once.
                x.Item2.SubmitChanges(session, credentials);
            });
        }

        #endregion

        #region Recommendation
        private Dictionary<Guid, int> GetProductInfo(IEnumerable<IOrderProductItem> products)
        {
            // Amounts are summed before truncation, so lines of 0.5 and 0.7 give 1. Every line
            // passed in is counted; no deletion filter is applied here.
            return products
                .GroupBy(p => p.Product.Id)
                .ToDictionary(g => g.Key, g => (int)g.Sum(p => p.Amount));
        }

        private List<AppliedRecommendationRecord> ProcessFulfilledRecommendations(
            List<AppliedRecommendationRecord> currentOrderRecs, Guid addedProductId, IOrder currentOrder)
        {
            // Recommendations related to the added product, either as trigger or as recommended
            // product, that still have matching open records.
            var current = GetCurrentRecommendation(currentOrderRecs, addedProductId);
            var appliedRecords = _activeRecommendationStorage.GetData(currentOrder.Id);
            // Counts per recommendation of open gratitude records with both halves filled.
            var unAppliedGratitudes = appliedRecords
                .Where(r => r.AppliedAt == null && r.TriggerItemId != null && r.RecOrderItemId != null && r.IsGratitude && r.ActiveRecommendation?.ActiveGratitude == true)
                .GroupBy(r => r.RecommendationId, (key, records) => new { key, Count = records.Count() })
                .ToDictionary(g => g.key, g => g.Count);

            // Counts per recommendation of open records with both halves filled, gratitudes
            // included.
            var unAppliedCompletePairs = appliedRecords
                .Where(r => r.AppliedAt == null && r.TriggerItemId != null && r.RecOrderItemId != null)
                .GroupBy(r => r.RecommendationId, (key, records) => new { key, Count = records.Count() })
                .ToDictionary(g => g.key, g => g.Count);

            // A related recommendation is completed when it has at least one open filled pair.
            var completedRecommendationIds = current
                .Where(r =>
                {
                    var ci = unAppliedCompletePairs.TryGetValue(r.Id, out var _c) ? _c : 0;
                    var cg = unAppliedGratitudes.TryGetValue(r.Id, out var _g) ? _g : 0;
                    return ci > 0 || cg > 0;
                })
                .Select(r => r.Id)
                .ToArray();

            // The discount is attempted for the whole order even when no recommendation was
            // completed by this addition, since AddDiscount works from every complete pair in
            // storage.
            TryApplyRecommendationDiscount(currentOrder.Id, out var isApplying);
            if (isApplying)
            {
                // Records are reloaded because the discount attempt and earlier helpers may have
                // saved since currentOrderRecs was read.
                var updatedRecords = _activeRecommendationStorage.GetData(currentOrder.Id);
                var completedConfigIds = new HashSet<Guid>(completedRecommendationIds);
                foreach (var record in updatedRecords)
                {
                    // Only completed, non-gratitude, fully filled open records are stamped;
                    // gratitude records stay open so BuildGratitudeResult can show them and
                    // MarkGratitudesAsShown can stamp them.
                    if (completedConfigIds.Contains(record.RecommendationId) && record.AppliedAt == null && record.RecProductId != null
                        && record.RecOrderItemId != null
                        && record.TriggerItemId != null && record.ActiveRecommendation?.ActiveGratitude != true)
                    {
                        PluginContext.Log.Info($"recId {record.RecommendationId} trigger {record.TriggerProductId}  rec {record.RecProductId} is gratitude {record.IsGratitude} active {record.ActiveRecommendation?.ActiveGratitude}");
                        record.AppliedAt = DateTime.Now;
                    }
                }
                // Saves even when nothing was stamped, and the reloaded list replaces the caller's
                // list.
                SaveAndLog(currentOrder.Id, updatedRecords);
                currentOrderRecs = updatedRecords;
            }

            return currentOrderRecs;
        }

        private List<Recommendation> GetCurrentRecommendation(List<AppliedRecommendationRecord> currentOrderRecs, Guid addedProductId)
        {
            // Null results from storage are treated as empty lists.
            var currentbyTriggerRecommendations = _recommendationStorage.FindByTrigger(addedProductId)
                       ?? new List<Recommendation>();
            var currentByRecProductsRecommendations = _recommendationStorage.FindByRecProductsIds(new List<Guid> { addedProductId })
                    ?? new List<Recommendation>();

            // A recommendation found by both lookups is kept once.
            var currentRecommendations = currentbyTriggerRecommendations.Concat(currentByRecProductsRecommendations)
                .GroupBy(r => r.Id)
                .Select(g => g.First())
                .ToList();

            // A record counts when it is open, has a trigger item and is not an active gratitude,
            // or when it is a gratitude with both halves filled, applied or not.
            var currentRecords = currentOrderRecs
                .Where(x => x.AppliedAt == null && x.TriggerItemId != null && x.ActiveRecommendation?.ActiveGratitude != true
                            || x.IsGratitude && x.TriggerItemId != null && x.RecOrderItemId != null)
                .ToList();

            if (!currentRecords.Any())
                return new List<Recommendation>();

            // Only recommendations with at least one such record in this order are returned.
            var current = currentRecommendations
                .Where(rec => currentRecords.Any(cor => cor.RecommendationId == rec.Id))
                .ToList();
            return current;
        }

        private void BuildActiveRecommendation(Guid orderId, OrderItem addedItem, Dictionary<Guid, int> products, IEnumerable<IOrderProductItem> productsInOrder)
        {
            // Nothing is done when the order has no product quantities.
            if (products == null || !products.Any())
                return;

            try
            {
                var appliedRecords = _activeRecommendationStorage.GetData(orderId);

                // --- Clean up stale records referencing deleted items ---
                var orderItemIds = productsInOrder.Select(p => p.Id).ToHashSet();
                // A record is stale when its trigger item or recommended item is no longer among
                // the passed order lines; a default trigger id is left alone. Stale records are
                // removed and saved before any new record is built.
                var staleRecords = appliedRecords
                    .Where(r =>
                        (r.TriggerItemId != default(Guid) && r.TriggerItemId != null && !orderItemIds.Contains(r.TriggerItemId.Value)) ||
                        (r.RecOrderItemId != null && !orderItemIds.Contains(r.RecOrderItemId.Value)))
                    .ToList();
                if (staleRecords.Any())
                {
                    PluginContext.Log.Info($"BuildActiveRecommendation: removing {staleRecords.Count} stale record(s) for deleted order items.");
                    appliedRecords = appliedRecords.Except(staleRecords).ToList();
                    SaveAndLog(orderId, appliedRecords);
                }

                // --- Recommendations ---
                var alRecommendations = GetAlMatchedRecommendations(addedItem, products);
                // Matched recommendations are those where the added product is a trigger or a
                // recommended product.
                PluginContext.Log.Info($"BuildActiveRecommendation: Found {alRecommendations.Count} total matched recommendations for {products.Count} products.");

                // --- Fill existing record whose recProduct is already in the order ---
                foreach (var rec in alRecommendations)
                {
                    // When any matched recommendation has an open record waiting for this trigger
                    // product while its recommended item is already in the order, the added item
                    // fills that record's trigger and the whole method returns; no other
                    // recommendation is processed in this call.
                    if (addedItem.ProductId.HasValue &&
                        appliedRecords.Any(r =>
                            r.RecommendationId == rec.Id &&
                            r.AppliedAt == null &&
                            r.TriggerProductId.Value == addedItem.ProductId &&
                            r.RecOrderItemId != null &&
                            rec.RecommendedProductIds.Contains(r.RecProductId.Value)))
                    {
                        // The same predicate as the check above, taking the first such record.
                        var unfilledRec2 = appliedRecords.FirstOrDefault(r =>
                            r.RecommendationId == rec.Id &&
                            r.AppliedAt == null &&
                            r.TriggerProductId.Value == addedItem.ProductId &&
                            r.RecOrderItemId != null &&
                            rec.RecommendedProductIds.Contains(r.RecProductId.Value));
                        PluginContext.Log.Info($"Recommendation '{rec.Title}': partially filled record found in appliedRecords (trigger set, recProduct='{addedItem.Name}' pending) — skipping new trigger slot, FillUnmatchedRecommendationPairs will close the pair.");
                        FillUnmatchedGreetings(orderId, addedItem, unfilledRec2);
                        return;
                    }
                }

                // One group id per call, shared by every trigger-first record created below, so
                // GetRecommendationsFromLatestGroup later shows them together.
                var groupId = Guid.NewGuid();

                foreach (var rec in alRecommendations)
                {
                    // Skip if the added item already fills a recommended-product slot.
                    if (rec.TriggerIds != null && rec.TriggerIds.Contains(addedItem.ProductId.Value))
                    {
                        // An item already used as a recommended item in any record does not open a
                        // trigger slot; the continue also skips gratitude handling and pair
                        // filling for this recommendation.
                        var stillOccupied = appliedRecords.Any(r =>
                            r.RecOrderItemId == addedItem.Id);
                        if (stillOccupied)
                        {
                            PluginContext.Log.Info($"Recommendation '{rec.Title}': skipped — '{addedItem.Name}' is already used as a recommended product in another recommendation pair.");
                            continue;
                        }
                    }

                    // Gratitude recommendations are handled separately
                    if (rec.IsGratitude == true &&
                        HandleGratitudeRecommendation(
                            orderId, addedItem, productsInOrder, ref appliedRecords, rec,
                            products, groupId))
                    {
                        // A handled gratitude skips the trigger-slot and pair-filling steps below
                        // for this recommendation.
                        continue;
                    }

                    // The largest quantity in the order among this recommendation's trigger
                    // products. Example: triggers A with 2 and B with 3 give 3; no trigger in the
                    // order gives 0 and the recommendation is skipped.
                    var triggerMaxSets = rec.TriggerIds
                        .Where(id => products.ContainsKey(id))
                        .Select(id => products[id])
                        .DefaultIfEmpty(0)
                        .Max();

                    if (triggerMaxSets <= 0)
                    {
                        PluginContext.Log.Info(
                            $"Recommendation '{rec.Title}' skipped: triggerSetsCount is {triggerMaxSets}.");
                        continue;
                    }

                    // Handle trigger: add unfilled record so future recommended additions can complete the pair.
                    // Only fires when the added product is itself a trigger for this recommendation.
                    if (rec.TriggerIds.Contains(addedItem.ProductId.Value))
                    {
                        // Every record of this recommendation with this trigger product counts,
                        // including applied and dismissed ones. Example: quantity 3 and two
                        // existing records allow one more slot.
                        var triggerRecordCount = appliedRecords.Count(r =>
                            r.RecommendationId == rec.Id &&
                            r.TriggerProductId == addedItem.ProductId);

                        var packCount = triggerMaxSets;
                        if (triggerRecordCount < packCount)
                        {
                            PluginContext.Log.Info($"Recommendation '{rec.Title}': adding trigger record for '{addedItem.Name}' " +
                                                  $"(triggerSetsCount={packCount}, existingRecords={triggerRecordCount}).");
                            BuildRecomendationsByTrigger(orderId, addedItem, appliedRecords, rec, groupId);
                        }
                        else
                        {
                            PluginContext.Log.Info($"Recommendation '{rec.Title}': trigger-path skipped — " +
                                                  $"already {triggerRecordCount} record(s) for trigger '{addedItem.Name}'.");
                        }
                    }

                    // The fill step reads and saves its own copy, so the list is reloaded before
                    // the next recommendation.
                    FillUnmatchedRecommendationPairs(orderId, addedItem, productsInOrder, rec);
                    appliedRecords = _activeRecommendationStorage.GetData(orderId);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; records saved before the error stay saved.
                PluginContext.Log.Error("BuildActiveRecommendation error: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles gratitude recommendations for the added item.
        /// Returns true if this was handled.
        /// </summary>
        private bool HandleGratitudeRecommendation(
            Guid orderId, OrderItem addedItem,
            IEnumerable<IOrderProductItem> productsInOrder,
            ref List<AppliedRecommendationRecord> appliedRecords,
            Recommendation rec,
            Dictionary<Guid, int> products,
            Guid groupId)
        {
            // Non-gratitude recommendations are left to the regular path.
            if (rec.IsGratitude != true)
                return false;

            // trigger set path within gratitude
            if (rec.TriggerIds.Contains(addedItem.ProductId.Value))
            {
                // Check if already fulfilled for this order
                if (appliedRecords.Any(r =>
                    r.RecommendationId == rec.Id &&
                    r.TriggerItemId == addedItem.Id &&
                    r.IsGratitude && (r.ActiveRecommendation?.ActiveGratitude ?? false) &&
                    r.AppliedAt.HasValue))
                {
                    // This exact trigger item already had an active gratitude applied, so nothing
                    // new is opened for it.
                    PluginContext.Log.Info($"Recommendation '{rec.Title}': trigger-path skipped — gratitude already fulfilled for this order.");
                    return true;
                }

                // A record with this trigger product but no trigger item means the recommended
                // product came first; that record is filled, otherwise new records are created per
                // recommended product.
                if (HasUnfilledGratitude(addedItem, appliedRecords, rec))
                {
                    TryToFillGratitude(orderId, addedItem, appliedRecords, rec);
                }
                else
                {
                    CreateRecommendation(orderId, addedItem, appliedRecords, rec, groupId);
                }
                return true;
            }
            else if (CheckIfExist(addedItem, appliedRecords))
            {
                // Throws if the matching record lacks an ActiveRecommendation. CheckIfExist
                // matches only open gratitude records, so a matching record is found here.
                var unfilledGratitudeRecord = appliedRecords.FirstOrDefault(x =>
                    !x.AppliedAt.HasValue && x.IsGratitude &&
                    x.ActiveRecommendation.Products.Any(p => p.Id == addedItem.ProductId));

                // The gratitude is taken by the added recommended product
                unfilledGratitudeRecord.ActiveRecommendation.ActiveGratitude = false;
                // The matched record is taken off the list and added back at its end once filled,
                // so it becomes the newest record.
                unfilledGratitudeRecord.RecOrderItemId = addedItem.Id;
                unfilledGratitudeRecord.RecProductId = addedItem.ProductId;

                // Remove the other open records of the same group.
                var curgroupId = unfilledGratitudeRecord.GroupId;
                // The open, non-dismissed siblings of the same group are dropped next, leaving
                // only the claimed alternative of that gratitude.
                appliedRecords.Remove(unfilledGratitudeRecord);
                if (curgroupId.HasValue)
                {
                    var groupRecords = appliedRecords
                        .Where(x => x.GroupId == curgroupId &&
                                    !x.Dismissed &&
                                    !x.AppliedAt.HasValue)
                        .ToList();
                    if (groupRecords.Any())
                    {
                        foreach (var record in groupRecords)
                        {
                            appliedRecords.Remove(record);
                        }
                    }
                }

                // Because appliedRecords is passed by ref, the caller continues with this modified
                // list.
                appliedRecords.Add(unfilledGratitudeRecord);
                SaveAndLog(orderId, appliedRecords);

                return true;
            }
            else if (rec.RecommendedProductIds.Contains(addedItem.ProductId.Value))
            {
                // The added item is a recommended product of this gratitude.
                return GenerateRecommendations(orderId, addedItem, productsInOrder, ref appliedRecords, rec, products, groupId);
            }

            // False lets BuildActiveRecommendation continue with the regular trigger and pair
            // steps.
            return false;
        }

        /// <summary>
        /// Retrieves all matching recommendations where the added product is either
        /// the trigger or one of the recommended products.
        /// </summary>
        private List<Recommendation> GetAlMatchedRecommendations(OrderItem addedItem, Dictionary<Guid, int> products)
        {
            // Trigger lookups run for every product in the order, but the final filter keeps only
            // recommendations in which the added product itself is a trigger or a recommended
            // product. Example: adding C keeps a recommendation triggered by A only if C is among
            // its triggers or recommended products.
            var alRecommendationsByProduct = products.Keys
                .SelectMany(productId => _recommendationStorage.FindByTrigger(productId)
                       ?? new List<Recommendation>());
            var alRecommendationsByRecommended = _recommendationStorage
                .FindByRecProductsIds(new List<Guid> { addedItem.ProductId.Value })
                ?? new List<Recommendation>();

            return alRecommendationsByProduct
                .Concat(alRecommendationsByRecommended)
                .GroupBy(r => r.Id)
                .Select(x => x.First())
                .Where(x => x.TriggerIds != null && x.TriggerIds.Any() && x.RecommendedProductIds.Any())
                .Where(x => x.TriggerIds?.Contains(addedItem.ProductId.Value) == true ||
                            x.RecommendedProductIds.Contains(addedItem.ProductId.Value))
                .ToList();
        }

        /// <summary>
        /// Checks whether an open gratitude record offers the added product
        /// as one of its recommended products.
        /// </summary>
        private static bool CheckIfExist(OrderItem addedItem,
            List<AppliedRecommendationRecord> appliedRecords)
        {
            // Any open gratitude counts, whatever recommendation it belongs to.
            return appliedRecords.Any(x =>
                !x.AppliedAt.HasValue && x.IsGratitude && x.ActiveRecommendation.Products.Any(p => p.Id == addedItem.ProductId));
        }

        /// <summary>
        /// Returns true if there is an unfilled gratitude record for this recommendation
        /// that can be filled with the given trigger product.
        /// </summary>
        private static bool HasUnfilledGratitude(OrderItem addedItem,
            List<AppliedRecommendationRecord> appliedRecords,
            Recommendation rec)
        {
            // Any record of the recommendation counts, gratitude or not, as long as its trigger
            // product matches and no trigger item has been attached yet.
            return appliedRecords.Any(r =>
                r.RecommendationId == rec.Id &&
                r.TriggerProductId == addedItem.ProductId &&
                r.TriggerItemId == null &&
                !r.AppliedAt.HasValue);
        }

        /// <summary>
        /// Fills the open records of the recommendation that still lack a recommended item
        /// with the added recommended product.
        /// </summary>
        private void FillUnmatchedRecommendationPairs(
            Guid orderId, OrderItem addedItem,
            IEnumerable<IOrderProductItem> productsInOrder,
            Recommendation rec)
        {
            // Reads its own copy from storage, so records the caller changed without saving are
            // not seen.
            var appliedRecords = _activeRecommendationStorage.GetData(orderId);

            // Open records of this recommendation whose recommended half is still empty.
            var unfilledRecs = appliedRecords.Where(x =>
                    x.AppliedAt == null &&
                    x.RecOrderItemId == null &&
                    rec.Id == x.RecommendationId).ToList();

            // How many records already name each product as their recommended product.
            var appliedCountByProductId = appliedRecords
                .Where(ap => ap.RecProductId != null)
                .GroupBy(ap => ap.RecProductId.Value)
                .ToDictionary(g => g.Key, g => g.Count());

            // Other order lines not yet used as recommended items: per product, as many lines are
            // skipped as records already name that product. Example: two lines of P and one record
            // naming P leave one line.
            var alreadyAppliedProducts = productsInOrder
                .Where(p => p.Id  != addedItem.Id)
                .GroupBy(p => p.Product.Id)
                .SelectMany(g => g.Skip(appliedCountByProductId.TryGetValue(g.Key, out var _ac) ? _ac : 0))
                .Where(p => !appliedRecords.Any(ap => ap.RecOrderItemId == p.Id && ap.TriggerItemId == p.Id ))
                .ToList();

            // Filling only proceeds when another unused line remains, an open record exists, and
            // the added product is one of the recommended products.
            if (!alreadyAppliedProducts.Any() || !unfilledRecs.Any()
                || addedItem.ProductId == null
                || !rec.RecommendedProductIds.Contains(addedItem.ProductId.Value))
                return;

            // Each open record receives the same added item, and the list is saved after each one.
            foreach (var appliedPair in unfilledRecs)
            {
                // Guard: a pair may already be recorded (possibly with dismissed=true).
                // Do NOT re-add it — that would undo a dismiss.
                if (IsAlreadyRecorded(addedItem, rec, appliedRecords, appliedPair))
                {
                    PluginContext.Log.Info($"Recommendation '{rec.Title}': pair (trigger={appliedPair.TriggerItemId}, recProd={addedItem.Id}) already recorded, skipping.");
                    continue;
                }
                PluginContext.Log.Info($"Recommendation '{rec.Title}': unfilled record matched — trigger was added earlier, recommended product '{addedItem.Name}' added now. Recording pair.");

                // The record is removed and added back at the end once filled, so it becomes the
                // newest record.
                appliedRecords.Remove(appliedPair);
                appliedPair.RecOrderItemId = addedItem.Id;
                appliedPair.RecProductId = addedItem.ProductId.Value;
                // Gratitude records become active again so the screen can show them.
                if (appliedPair.IsGratitude)
                {
                    appliedPair.ActiveRecommendation.ActiveGratitude = true;
                }
                appliedRecords.Add(appliedPair);
                BuildActiveRecommendation(rec, false);
                SaveAndLog(orderId, appliedRecords);
            }
        }

        /// <summary>
        /// Fills the added trigger item into an existing record whose recommended product
        /// is already in the order, and saves.
        /// </summary>
        private void FillUnmatchedGreetings(Guid orderId, OrderItem addedItem, AppliedRecommendationRecord appliedRecord)
        {
            // The list is reloaded from storage; the passed record came from the caller's earlier
            // read.
            var appliedRecords = _activeRecommendationStorage.GetData(orderId);

            // The record is removed and added back at the end with the trigger filled, so it
            // becomes the newest record.
            appliedRecords.Remove(appliedRecord);
            appliedRecord.TriggerItemId = addedItem.Id;
            appliedRecord.TriggerProductId = addedItem.ProductId.Value;
            
            // Gratitude records become active so the screen can show them.
            if (appliedRecord.IsGratitude)
            {
                appliedRecord.ActiveRecommendation.ActiveGratitude = true;
            }
            
            appliedRecords.Add(appliedRecord);

            SaveAndLog(orderId, appliedRecords);
        }

        /// <summary>
        /// Checks whether a record for this exact recommendation + trigger + filled recProduct already
        /// exists (including dismissed records). Prevents FillUnmatchedRecommendationPairs from
        /// re-adding a record that was intentionally dismissed.
        /// </summary>
        private static bool IsAlreadyRecorded(OrderItem addedItem, Recommendation rec,
            List<AppliedRecommendationRecord> appliedRecords, AppliedRecommendationRecord unfilledRec)
        {
            // The open record itself has no recommended item, so it never matches its own check.
            return appliedRecords.Any(r =>
                r.RecommendationId == rec.Id &&
                r.TriggerItemId == unfilledRec.TriggerItemId &&
                r.RecOrderItemId == addedItem.Id &&
                r.RecProductId == addedItem.ProductId.Value);
        }

        /// <summary>
        /// Creates a trigger-first record: trigger item set, recommended item empty, and the
        /// recommended product preset to the first configured one, which is the default Guid when
        /// the list is empty.
        /// </summary>
        private ActiveRecommendation BuildRecomendationsByTrigger(Guid orderId, OrderItem addedItem,
            List<AppliedRecommendationRecord> appliedRecords, Recommendation rec, Guid groupId)
        {
            var activeRec = BuildActiveRecommendation(rec);

            // The record is tagged with the caller's group id, so it is shown with the other
            // records opened in the same call.
            var record = new AppliedRecommendationRecord(
                rec.Id,
                addedItem.Id,
                addedItem.ProductId.Value,
                null,
                rec.RecommendedProductIds.FirstOrDefault(),
                rec.IsGratitude ?? false,
                activeRec,
                groupId);

            // Runs against the existing records before the new one is added.
            record.ApplyDismissedFromExisting(appliedRecords);
            appliedRecords.Add(record);

            // The passed list is changed and saved in place, so the caller sees the new record.
            SaveAndLog(orderId, appliedRecords);

            return activeRec;
        }

        /// <summary>
        /// Returns false when at least one trigger of the recommendation is already in the order
        /// and a recommended-first record was built for it; returns true only when no trigger is in
        /// the order, so the caller skips the regular path in that case.
        /// </summary>
        private bool GenerateRecommendations(Guid orderId, OrderItem addedItem, IEnumerable<IOrderProductItem> productsInOrder,
            ref List<AppliedRecommendationRecord> appliedRecords, Recommendation rec, Dictionary<Guid, int> products,
            Guid groupId)
        {
            bool alreadyExist = false;

            // Each trigger of the recommendation is handled on its own, so one added recommended
            // item can create several records.
            foreach (var triggerId in rec.TriggerIds)
            {
                // The first passed line for this trigger product, or null when the trigger is not
                // in the order.
                var triggerOrderItem = productsInOrder.FirstOrDefault(p => p.Product.Id == triggerId);

                // An open record of this recommendation already using the added item on either
                // side prevents opening another trigger slot.
                if (appliedRecords.Any(r => r.RecommendationId == rec.Id &&
                    !r.AppliedAt.HasValue &&
                    (r.TriggerItemId == addedItem.Id ||
                    r.RecOrderItemId == addedItem.Id)))
                {
                    PluginContext.Log.Info($"Recommendation '{rec.Title}': trigger-path skipped — unfilled trigger record already exists for recProductId {addedItem.Id}.");
                }
                else
                {
                    // Records of this trigger product compared with its quantity in the order.
                    int triggerCountInOrder = products.TryGetValue(triggerId, out var _t) ? _t : 0;
                    // Counts records with this trigger product from every recommendation, not just
                    // this one.
                    int triggerRecordCount = appliedRecords.Count(r =>
                        r.TriggerProductId == triggerId);

                    // A new trigger slot is only opened while there are fewer records than trigger
                    // units in the order.
                    if (triggerRecordCount < triggerCountInOrder)
                    {
                        PluginContext.Log.Info($"Recommendation '{rec.Title}' matched and added to result " +
                                              $"(triggerCountInOrder={triggerCountInOrder}, existingRecords={triggerRecordCount}).");
                        BuildRecomendationsByTrigger(orderId, addedItem, appliedRecords, rec, groupId);
                    }
                    else if (appliedRecords.Any(r =>
                        r.RecommendationId == rec.Id &&
                        r.TriggerProductId == triggerId &&
                        r.RecProductId == addedItem.ProductId &&
                        !r.AppliedAt.HasValue))
                    {
                        TryToFillGratitude(orderId, addedItem, appliedRecords, rec);
                    }
                }

                //если в заказ не был добавлен триггер
                if (triggerOrderItem == null)
                {
                    // Record the recommended product without a trigger item.
                    FillByTriggerOrderItem(orderId, addedItem, appliedRecords, rec, triggerId, triggerOrderItem);
                    // The trigger is not in the order, so nothing remains to clean up for it.
                    continue;
                }

                // удаляем неиспользованные записи, если уже был добавлен триггер
                var unfilledRecords = appliedRecords.Where(r =>
                    r.RecommendationId == rec.Id &&
                    r.TriggerItemId != null &&
                    r.TriggerItemId.Value == triggerOrderItem.Id &&
                    r.RecOrderItemId == null).ToList();

                // Removal only affects the local list, which is saved together with the new record
                // below.
                if (unfilledRecords.Any())
                {
                    appliedRecords = appliedRecords.Except(unfilledRecords).ToList();
                    PluginContext.Log.Info($"Recommendation '{rec.Title}': removed {unfilledRecords.Count} orphaned unfilled trigger record(s).");
                }

                var activeRec = BuildActiveRecommendation(rec);

                // The trigger item is left empty even though the trigger line exists, so the
                // record can later be filled by TryToFillGratitude through the trigger product. No
                // group id is given here.
                var record = new AppliedRecommendationRecord(
                    rec.Id,
                    null,
                    triggerId,
                    addedItem.Id,
                    addedItem.ProductId.Value,
                    rec.IsGratitude ?? false,
                    activeRec);

                // Runs before the record is added, against the remaining records.
                record.ApplyDismissedFromExisting(appliedRecords);
                appliedRecords.Add(record);
                SaveAndLog(orderId, appliedRecords);

                alreadyExist = true;
            }

            // See the summary on the method declaration for what each return value means to the
            // caller.
            return !alreadyExist;
        }

        /// <summary>
        /// Builds a recommended-first record: the recommended item is the added item and the
        /// trigger product is known, while the trigger item stays empty because the caller only
        /// gets here without a trigger line.
        /// </summary>
        private void FillByTriggerOrderItem(Guid orderId, OrderItem addedItem, List<AppliedRecommendationRecord> appliedRecords, Recommendation rec, Guid triggerId, IOrderProductItem triggerOrderItem)
        {
            PluginContext.Log.Info($"Recommendation '{rec.Title}': gratitude-recProduct-add  — trigger '{triggerId}' not in order yet.");

            var activeRec = BuildActiveRecommendation(rec);
            var record = new AppliedRecommendationRecord(
                rec.Id,
                triggerOrderItem?.Id,
                triggerId,
                addedItem.Id,
                addedItem.ProductId.Value,
                rec.IsGratitude ?? false,
                activeRec);

            // Runs before the record is added, against the existing records.
            record.ApplyDismissedFromExisting(appliedRecords);
            appliedRecords.Add(record);
            SaveAndLog(orderId, appliedRecords);
        }

        /// <summary>
        /// Opens one record per recommended product, all sharing one ActiveRecommendation instance
        /// and the caller's group id. Example: recommended products B and C give two records;
        /// claiming one of them through HandleGratitudeRecommendation drops the other.
        /// </summary>
        private ActiveRecommendation CreateRecommendation(Guid orderId,
            OrderItem addedItem, List<AppliedRecommendationRecord> appliedRecords, Recommendation rec, Guid groupId)
        {
            var activeRec = BuildActiveRecommendation(rec);
            foreach (var recommendedProduct in rec.RecommendedProductIds)
            {
                var record = new AppliedRecommendationRecord(
                    rec.Id,
                    addedItem.Id,
                    addedItem.ProductId.Value,
                    null,
                    recommendedProduct,
                    rec.IsGratitude ?? false,
                    activeRec, groupId);

                record.ApplyDismissedFromExisting(appliedRecords);
                appliedRecords.Add(record);
            }

            // Saved once, after all records are added.
            SaveAndLog(orderId, appliedRecords);

            return activeRec;
        }

        /// <summary>
        /// With a match, the record is replaced by one carrying the added trigger item and the same
        /// recommended item. Without a match, a trigger-only record is appended with no recommended
        /// item and ActiveGratitude false. The new record has no group id.
        /// </summary>
        private ActiveRecommendation TryToFillGratitude(Guid orderId,
            OrderItem addedItem, List<AppliedRecommendationRecord> appliedRecords, Recommendation rec)
        {
            // Find the first open record of this recommendation for the added trigger product
            // whose recommended item is already in the order.
            var unFormed = appliedRecords.FirstOrDefault(r =>
                r.RecommendationId == rec.Id &&
                r.TriggerProductId == addedItem.ProductId &&
                r.AppliedAt == null &&
                (r.RecProductId == null || rec.RecommendedProductIds.Contains(r.RecProductId.Value)) &&
                r.RecOrderItemId != null);

            // Only a gratitude that found its recommended half already in the order becomes
            // active.
            var activeGratitude = rec.IsGratitude == true && unFormed != null;

            PluginContext.Log.Info($"fill active gratitude for rec {rec.Id} {rec.Slogan} recProductId {unFormed?.RecProductId} trigger {unFormed?.TriggerProductId} isGratitude {activeGratitude}");
            // With a match, the existing ActiveRecommendation object is changed in place rather
            // than rebuilt.
            var activeRecommendation = unFormed?.ActiveRecommendation ?? BuildActiveRecommendation(rec);
            activeRecommendation.ActiveGratitude = activeGratitude;

            // Recommendation id, recommended item and product and the gratitude flag come from the
            // matched record when there is one, otherwise from the configuration.
            var record = new AppliedRecommendationRecord(
                unFormed?.RecommendationId ?? rec.Id,
                addedItem.Id,
                addedItem.ProductId.Value,
                unFormed?.RecOrderItemId,
                unFormed?.RecProductId,
                unFormed?.IsGratitude ?? rec.IsGratitude ?? false,
                activeRecommendation);

            // The old record is removed so the replacement does not sit next to it.
            if (unFormed != null)
            {
                appliedRecords.Remove(unFormed);
            }

            record.ApplyDismissedFromExisting(appliedRecords);
            appliedRecords.Add(record);
            SaveAndLog(orderId, appliedRecords);

            return activeRecommendation;
        }

        /// <summary>
        /// Builds the display model for a recommendation. Each call looks up every recommended
        /// product, its image and its stop-list state, so building is repeated whenever a record is
        /// created.
        /// </summary>
        private ActiveRecommendation BuildActiveRecommendation(Recommendation recommendation, bool activeGratitude = false)
        {
            var ci = System.Globalization.CultureInfo.CurrentCulture
                     ?? System.Globalization.CultureInfo.InvariantCulture;

            // A product that cannot be found still gets an entry with its id, a null name, number
            // and price, the default image, and InStopList false.
            var products = recommendation.RecommendedProductIds?.Select(id =>
            {
                var item  = PluginContext.Operations.TryGetProductById(id);
                var image  = _imagesStorage.GetData(item?.Number);
                return new RecommendedProduct
                {
                    Id       = id,
                    Name     = item?.Name,
                    Number   = item?.Number,
                    Price    = item?.Price.ToString(ci),
                    Image    = string.IsNullOrWhiteSpace(image) ? _defaultImage : image,
                    InStopList = item != null && CheckStopList(item)
                };
            }).ToArray() ?? Array.Empty<RecommendedProduct>();

            // May be null when no discount type is configured or found; it is passed on as is.
            var discountType = GetRecommendationDiscountType();

            var rec_DiscountType = DiscountType.Fixed;
            // Only the exact word percent, in any letter case, selects Percent; any other value,
            // including null, becomes Fixed.
            if (string.Equals(recommendation.DiscountType, "percent", StringComparison.OrdinalIgnoreCase))
            {
                rec_DiscountType = DiscountType.Percent;
            }
            
            // An explicit file url wins; otherwise the first recommended product with an image,
            // falling back to the default image.
            var fileUrl = recommendation.FileUrl ?? GetFileId(recommendation.RecommendedProductIds);

            return new ActiveRecommendation(recommendation, discountType, products, rec_DiscountType, fileUrl, activeGratitude);
        }

        /// <summary>
        /// Checks whether selling the product is restricted by the stop list.
        /// </summary>
        private bool CheckStopList(IProduct product)
        {
            IProductSize productSize = null;
            // For scaled products only the first size of the scale is checked; other sizes are
            // ignored.
            if (product.Scale != null)
            {
                productSize = PluginContext.Operations.GetProductScaleSizes(product.Scale).FirstOrDefault();
            }

            // A null size is passed for products without a scale.
            bool inStopList = PluginContext.Operations.IsStopListProductSellingRestricted(product, productSize);
            PluginContext.Log.Info($"{nameof(CheckStopList)} {product.Name} in stop list {inStopList}");
            return inStopList;
        }

        /// <summary>
        /// Throws on null ids. A product that is not found is passed over.
        /// </summary>
        private string GetFileId(Guid[] recommendedProductIds)
        {
            // Returns the first non-blank image in list order, so the order of recommended
            // products decides which image is used. An empty array gives the default image.
            foreach (var id in recommendedProductIds)
            {
                var recommendedProduct = PluginContext.Operations.TryGetProductById(id);
                var image = _imagesStorage.GetData(recommendedProduct?.Number);

                if (!string.IsNullOrWhiteSpace(image))
                    return image;
            }

            return _defaultImage;
        }

        /// <summary>
        /// Reads fresh from storage for the given order.
        /// </summary>
        private List<AppliedRecommendationRecord> GetAppliedRecommendationRecords(Guid orderId)
        {
            return _activeRecommendationStorage.GetData(orderId);
        }

        /// <summary>
        /// Saves the applied recommendation records to storage and logs the result.
        /// </summary>
        private void SaveAndLog(Guid orderId, List<AppliedRecommendationRecord> records)
        {
            // The whole list for the order is replaced, and Save persists the storage; callers
            // that loop over records write once per iteration.
            _activeRecommendationStorage.AddOrUpdate(orderId, records);
            _activeRecommendationStorage.Save();
            LogAppliedRecords(orderId);
        }

        /// <summary>
        /// Logs the contents of the per-order ActiveRecommendationStorage (AppliedRecords array)
        /// after every save.
        /// </summary>
        private void LogAppliedRecords(Guid orderId)
        {
            // Reads back from storage, so the log shows what was stored rather than the list
            // passed in.
            var records = _activeRecommendationStorage.GetData(orderId);

            if (!records.Any())
            {
                PluginContext.Log.Info($"[AppliedRecords] orderId={orderId}: empty");
                return;
            }

            // One segment per record joined by a vertical bar; the group id and the dismissed flag
            // are not included. Example segment: rec=..., trigger=..., recItem=, recProd=...,
            // isGratitude=False, appliedAt=null.
            var formatted = string.Join(" | ", records.Select(r =>
                $"rec={r.RecommendationId}," +
                $"trigger={r.TriggerItemId}," +
                $"recItem={r.RecOrderItemId}," +
                $"recProd={r.RecProductId}," +
                $"isGratitude={r.IsGratitude}," +
                $"appliedAt={r.AppliedAt?.ToString("HH:mm:ss.fff") ?? "null"}"));

            PluginContext.Log.Info($"[AppliedRecords] orderId={orderId}, count={records.Count}: {formatted}");
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Replaced on every removal; cancelling the previous one stops its pending reset of the
        /// removal flag.
        /// </summary>
        private CancellationTokenSource _removingDiscountResetCts;

        /// <summary>
        /// Cancelling keeps the delayed continuation from running, so after disposal the removal
        /// flag is not reset by the timer.
        /// </summary>
        public void Dispose()
        {
            _removingDiscountResetCts?.Cancel();
            _removingDiscountResetCts?.Dispose();
        }

        #endregion
    }
}
