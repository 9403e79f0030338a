using Brarovo.Front.Api.DigitalSignage.Helpers;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Models.Recommendation;
using Brarovo.Front.Api.DigitalSignage.Properties;
using Brarovo.Front.Api.DigitalSignage.Storage;
using Brarovo.Front.Api.DigitalSignage.Windows;
using Brarovo.Front.Api.Editors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    /// <summary>
    /// Handles recommendation UI logic, popup display, and coordination.
    /// </summary>
    public class RecommendationUIManager
    {
        private readonly ScreenStateManager _screenState;
        private readonly RecommendationService _recommendationService;
        private readonly ActiveRecommendationStorage _activeRecommendationStorage;

        /// <summary>
        /// Initializes a new instance of the <see cref="RecommendationUIManager"/> class.
        /// </summary>
        /// <param name="screenState">The shared screen state.</param>
        /// <param name="recommendationService">The recommendation domain service.</param>
        /// <param name="activeRecommendationStorage">Storage for applied recommendations.</param>
        internal RecommendationUIManager(ScreenStateManager screenState, RecommendationService recommendationService, ActiveRecommendationStorage activeRecommendationStorage)
        {
            _screenState = screenState;
            _recommendationService = recommendationService;
            _activeRecommendationStorage = activeRecommendationStorage;
        }

        /// <summary>
        /// Determines recommendations to show for a newly added product and triggers UI flows.
        /// </summary>
        /// <param name="addedItem">The item that was added.</param>
        /// <param name="recommendations">Full active recommendation set.</param>
        /// <param name="addedProductId">Unique ID of the added product.</param>
        /// <param name="currentOrderId">Optional current order id.</param>
        /// <param name="pauseTimeout">A callback to pause timeout screen.</param>
        /// <param name="resumeTimeout">A callback to resume timeout screen.</param>
        /// <param name="skipCustomerRecs">Out: whether customer-facing recommendations were skipped.</param>
        public void ManageRecsForCashier(OrderItem addedItem, List<ActiveRecommendation>? recommendations, Guid addedProductId, Guid? currentOrderId, Action pauseTimeout, Action resumeTimeout, out bool skipCustomerRecs)
        {
            skipCustomerRecs = false;
            var recommendationsForAddedItem = _recommendationService.FilterRecommendationsForCashier(recommendations, addedProductId, currentOrderId);

            if (recommendationsForAddedItem == null || !recommendationsForAddedItem.Any()) return;
            if (_screenState._logPerformance)
            {
                PluginContext.Log.Info($"Added {addedItem.Name} triggerId {addedItem.ProductId} recommendation to show: ");
                foreach (var rec in recommendationsForAddedItem)
                {
                    PluginContext.Log.Info($"{rec.Slogan} {rec.Title} {string.Join(",", rec.Products.Select(p => p.Name))}");
                }
            }

            ShowRecommendationsForAddedItem(addedItem, recommendationsForAddedItem, currentOrderId, pauseTimeout, resumeTimeout, out skipCustomerRecs);
        }

        /// <summary>
        /// Displays recommendations associated with the added item across UI screens.
        /// Handles both customer screen updates and cashier popup dialog management.
        /// </summary>
        /// <param name="addedItem">The item that was added.</param>
        /// <param name="recommendations">Available recommendations to potentially show.</param>
        /// <param name="orderId">Optional order ID relating to this screen state.</param>
        /// <param name="pauseTimeout">Action delegate to pause the screen timeout during interaction.</param>
        /// <param name="resumeTimeout">Action delegate to resume the screen timeout.</param>
        /// <param name="skipCustomerRecs">Outputs true if the customer screen recommendations were locally handled (bypassed contextual filtering).</param>
        public void ShowRecommendationsForAddedItem(OrderItem addedItem, List<ActiveRecommendation>? recommendations, Guid? orderId, Action pauseTimeout, Action resumeTimeout, out bool skipCustomerRecs)
        {
            skipCustomerRecs = false;
            if (addedItem == null) return;
            if (recommendations?.Where(x => x.ShowOnTerminal == true).Any() != true) return;
            pauseTimeout();
            bool localSkipCustomerRecs = false;
            bool editCallbackRan = false;

            var shapshot = _screenState.customerScreen.Recommendations ?? Array.Empty<ActiveRecommendation>();
            PluginContext.Operations.TryEditCurrentOrder(tuple =>
            {
                editCallbackRan = true;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        foreach (var rec in recommendations.Where(x => x.ShowOnTerminal == true))
                        {
                            foreach (var targetProduct in rec.Products)
                            {
                                var productToRecommend = PluginContext.Operations.TryGetProductById(targetProduct.Id);
                                if (productToRecommend == null)
                                    continue;
                                var triggerProduct = PluginContext.Operations.GetProductById(rec.TriggerIds.FirstOrDefault());
                                PluginContext.Log.Info($"Recommendation '{rec.Title}' details: trigger product '{triggerProduct?.Name}', recommended product '{productToRecommend?.Name}'");
                                var img = this.GetRecommendationPopupImage(rec.FileUrl);
                                var triggerInfo = new TriggerInfo
                                {
                                    Id = rec.Id,
                                    Name = rec.Title,
                                    ProductName = addedItem.Name,
                                    Slogan = rec.Slogan,
                                    ImageUrl = img
                                };
                                var recInfo = new RecommendationInfo
                                {
                                    Id = rec.Id,
                                    Title = rec.Title,
                                    Slogan = rec.Slogan,
                                    FileUrl = img,
                                    DiscountValue = rec.DiscountValue,
                                    DiscountType = rec.DiscountType,
                                    ProductId = productToRecommend.Id,
                                    ProductName = productToRecommend.Name,
                                    ProductPrice = productToRecommend.Price,
                                    InStopList = targetProduct.InStopList
                                };
                                var popup = new RecommendationWindow(triggerInfo, recInfo, tuple.Item3);
                                var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive && x.IsVisible)
                                   ?? System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsVisible && x.WindowState != WindowState.Minimized)
                                   ?? System.Windows.Application.Current?.MainWindow;
                                if (owner != null && !ReferenceEquals(owner, popup))
                                {
                                    popup.Owner = owner;
                                    popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                }

                                if (recInfo.InStopList)
                                {
                                    _screenState.customerScreen.Recommendations = null;
                                }
                                else
                                {
                                    _screenState.customerScreen.Recommendations =
                                        shapshot.Where(x => x.Slogan != recInfo.Slogan && x.Id != recInfo.Id)
                                        .Concat(_screenState.customerScreen.Recommendations?.Where(x => x.Slogan == recInfo.Slogan || x.Id == recInfo.Id) ?? [])
                                        .ToArray();
                                    _screenState.customerScreen.Recommendations = _screenState.customerScreen.Recommendations?.Where(x => !x.Products.Any(p => p.InStopList)).ToArray();
                                }
                                // Always override customer screen — even if ShowRecommendationsForProduct
                                // already added this recommendation via its loose contextual filter.
                                _screenState.customerScreen.ForceUpdate = true;
                                _screenState.customerScreenHubContext.Clients.All.CustomerScreenUpdated(_screenState.customerScreen);
                                var result = popup.ShowDialog();

                                // If user accepts the offer - we accept the offer
                                if (result == true)
                                {
                                    var newOrder = tuple.Item1.Guests.First();

                                    var product = tuple.Item2.GetProductById(targetProduct.Id);
                                    var credentials = tuple.Item2.GetDefaultCredentials();
                                    IEditSession session = tuple.Item2.CreateEditSession();
                                    var stub = session.AddOrderProductItem(1, product, tuple.Item1, newOrder);
                                    foreach (var modGroup in product.GetGroupModifiers(null).Where(g => g.MinimumAmount > 0))
                                    {
                                        var modItem = modGroup.Items.FirstOrDefault(i => i.DefaultAmount > 0)
                                                      ?? modGroup.Items.FirstOrDefault();
                                        if (modItem != null)
                                        {
                                            session.AddOrderModifierItem(Math.Max(1, modGroup.MinimumAmount), modItem.Product, modGroup.ProductGroup, tuple.Item1, stub);
                                        }
                                    }

                                    if (session.HasChanges)
                                    {
                                        tuple.Item2.SubmitChanges(session, credentials);
                                    }

                                    // add notification
                                    tuple.Item2.AddNotificationMessage(LocalizedStrings.Format(LocalizedStrings.NotificationProductAddedTemplate, product.Name), LocalizedStrings.PluginDisplayName);
                                    _screenState.customerScreen.Recommendations = null;
                                    _screenState.customerScreen.ForceUpdate = true;
                                    _screenState.customerScreenHubContext.Clients.All.CustomerScreenUpdated(_screenState.customerScreen);
                                    localSkipCustomerRecs = true;
                                }
                                else
                                {
                                    // User explicitly declined this recommendation on the popup:
                                    // The concurrent ManageRecs call already added it via loose
                                    // contextual filter. Remove it now.
                                    localSkipCustomerRecs = true;
                                    shapshot = shapshot.Where(x => x.Slogan != recInfo.Slogan && x.Id != recInfo.Id).ToArray();
                                    _screenState.customerScreen.Recommendations = shapshot;

                                    if (orderId.HasValue)
                                    {
                                        _recommendationService.RecordDismissed(orderId.Value, rec.Id, targetProduct.Id);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        resumeTimeout();
                    }
                });
            });

            if (!editCallbackRan)
            {
                resumeTimeout();
            }

            skipCustomerRecs = localSkipCustomerRecs;
        }

        /// <summary>
        /// Processes and shows recommendations strictly tied to the added trigger product, isolating from undesired displays.
        /// </summary>
        /// <param name="addedItem">Order item used as trigger.</param>
        /// <param name="recommendations">Available matching recommendation mappings.</param>
        /// <param name="addedProductId">Identifier for trigger product.</param>
        /// <param name="currentOrderId">Target target order ID mapping.</param>
        public void ShowOnlyClientRecs(OrderItem addedItem, ActiveRecommendation[]? recommendations, Guid addedProductId, Guid? currentOrderId)
        {
            if (recommendations == null) return;
            var clientRecs = _activeRecommendationStorage.GetData(currentOrderId.Value!)
                .Where(x => x.AppliedAt == null && x.Dismissed == false && !(x.IsGratitude && x.ActiveRecommendation.ShowOnCustomerScreen == false))
                .GroupBy(x => x.RecommendationId)
                .Select(x => x.First())
                .Select(x => x.ActiveRecommendation)
                .ToList();
            
            clientRecs = clientRecs?.Where(x => !x.Products.Any(p => p.InStopList)).ToList();
            if (clientRecs?.Any() != true)
            {
                return;
            }
            var appliedRecords = _activeRecommendationStorage.GetData(currentOrderId.Value)
                .Where(x => x.AppliedAt != null)
                .ToList();

            var appliedRecomendations = appliedRecords
                .OrderByDescending(x => x.AppliedAt != null)
                .GroupBy(x => x.RecProductId)
                .Select(x => x.First());

            clientRecs = clientRecs.Where(x => !appliedRecomendations.Any(d => x.Products.Any(p => p.Id == d.RecProductId))).ToList();

            if (_screenState._logPerformance)
            {
                PluginContext.Log.Info($"Added {addedItem?.Name} triggerId {addedItem?.ProductId} recommendation to show: ");
                foreach (var rec in clientRecs)
                {
                    PluginContext.Log.Info($"{rec.Slogan} {rec.Title} {string.Join(",", rec.Products.Select(p => p.Name))}");
                }
            }

            var filtered = new List<ActiveRecommendation>();
            foreach (var recommendation in clientRecs)
            {
                foreach (var product in recommendation.Products)
                {
                    if (!product.InStopList)
                    {
                        filtered.Add(recommendation);
                        break;
                    }
                }
            }

            var recsToShow = filtered.ToArray();
            // Only trigger a SignalR update if the recommendations have actually changed to prevent the
            // customer screen from continuously re-rendering cards (and their audio) whenever the
            // cashier iterates through multiple items in the order.
            if (_screenState.customerScreen.Recommendations == null ||
                !_screenState.customerScreen.Recommendations.Select(x => x.Id).SequenceEqual(recsToShow.Select(x => x.Id)))
            {
                _screenState.customerScreen.Recommendations = recsToShow;
                _screenState.customerScreen.ForceUpdate = true;
                _screenState.customerScreenHubContext.Clients.All.CustomerScreenUpdated(_screenState.customerScreen);
            }
        }

        /// <summary>
        /// Resolves and formats cached image data associated with a given recommendation.
        /// </summary>
        /// <param name="imageUrl">The original recommendation image URL.</param>
        /// <returns>Valid base64 URI if cached, otherwise a default fallback image path.</returns>
        private string GetRecommendationPopupImage(string imageUrl)
        {
            var popupImageDataUri = TryGetCachedImageAsDataUri(imageUrl);
            if (string.IsNullOrWhiteSpace(popupImageDataUri))
            {
                return _screenState._defaultImage;
            }

            return popupImageDataUri;
        }

        /// <summary>
        /// Converts a locally cached image downloaded by the plugin into a data URI.
        /// </summary>
        /// <param name="imageUrl">The collated remote image URL.</param>
        /// <returns>Constructed Data URI with mime-type headers, or null on missing/error.</returns>
        private string TryGetCachedImageAsDataUri(string imageUrl)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return null;
            }

            try
            {
                var uri = new Uri(imageUrl);
                var resourceName = ResourceHelper.FormatResourceName(System.Net.WebUtility.UrlDecode(uri.AbsolutePath));
                var imagePath = System.IO.Path.Combine(
                    PluginContext.Integration.GetDataStorageDirectoryPath(),
                    resourceName);

                if (!System.IO.File.Exists(imagePath))
                {
                    // legacy
                    imagePath = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath() + "/images",
                    resourceName);

                    if (!System.IO.File.Exists(imagePath))
                    {
                        return null;
                    }
                }

                var imageBytes = System.IO.File.ReadAllBytes(imagePath);
                var extension = System.IO.Path.GetExtension(imagePath)?.ToLowerInvariant();
                var mimeType = "image/jpeg";

                if (extension == ".png")
                {
                    mimeType = "image/png";
                }
                else if (extension == ".gif")
                {
                    mimeType = "image/gif";
                }
                else if (extension == ".webp")
                {
                    mimeType = "image/webp";
                }
                else if (extension == ".svg")
                {
                    mimeType = "image/svg+xml";
                }

                return $"data:{mimeType};base64,{Convert.ToBase64String(imageBytes)}";
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"Failed to get cached image '{imageUrl}': {ex.Message}");
                return null;
            }
        }
    }
}
