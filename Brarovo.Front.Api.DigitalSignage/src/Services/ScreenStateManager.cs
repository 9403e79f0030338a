/*
 * Holds the state behind a customer-facing screen (current order, change sum, payment and
 * completed flags, guard order ids) and turns it into one CustomerScreen model that is pushed to
 * every SignalR client. Observers and timers set these fields and call UpdateCustomerScreenOrder.
 * That method restarts the inactivity timer, rebuilds the model from the current order, finds a
 * newly added top-level line, asks RecommendationService for a screen update, and sends only when
 * the serialized model changed or an update is forced. Whether a cash session is open is cached in
 * a nullable flag, which cafe-session events clear and screen types set. OnCafeSessionChanged and
 * OnInactivityTimeout take _screenStateSync before rebuilding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.DigitalSignage.Hubs;
using Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Settings;
using Brarovo.Front.Api.DigitalSignage.Storage;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class ScreenStateManager
    {
        /// <summary>
        /// One instance that each rebuild changes in place. Its JSON before and after a rebuild
        /// decides whether anything is sent.
        /// </summary>
        internal readonly CustomerScreen customerScreen;
        internal readonly IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext;
        internal readonly CustomerScreenOrderFactory orderFactory;

        /// <summary>
        /// Null means no active order: UpdateTimeout leaves the inactivity timer stopped, and the
        /// completed-to-waiting timeout may reset the screen flags.
        /// </summary>
        internal IOrder currentOrder = null;
        internal Guid? lastOrderId = null;
        internal decimal changeSum = 0;
        internal decimal? customResultSum = null;
        internal bool payScreen = false;
        /// <summary>
        /// When true and showPaymentScreenOnCompletedOrder is false, the rebuilt model carries no
        /// order at all.
        /// </summary>
        internal bool completedScreen;
        /// <summary>
        /// While this or the next id is non-null, ChangeSumChangedObserver drops change-sum values.
        /// Both are cleared by a forced send, by CancelPendingCompletedToWaitingTransition and by
        /// the completed-to-waiting timeout.
        /// </summary>
        internal Guid? completedScreenOrderId = null;
        internal Guid? completedScreenTransitionGuardOrderId = null;
        internal Guid? pendingPaymentCloseOrderId = null;
        internal List<Guid> paymentOrders = new List<Guid>();
        internal bool showPaymentScreenOnCompletedOrder;

        internal bool _logPerformance;
        /// <summary>
        /// Restarted on each rebuild while an order exists. When it fires, the screen is rebuilt
        /// once as if no order were active.
        /// </summary>
        private Timeout _inactivityTimeout;

        internal readonly object _screenStateSync = new object();

        /// <summary>
        /// Null means unknown: the next HasOpenedCashSession call queries the host terminal and
        /// caches the answer.
        /// </summary>
        private bool? _cashSessionOpened;

        internal readonly AppSettings _appSettings;
        internal readonly ImagesStorage imagesStorage;
        internal readonly RecommendationService recommendationService;
        private readonly Lazy<RecommendationUIManager> _recommendationManager;
        private readonly DishAnimationManager _dishAnimationManager;

        internal ICurrencySettings _restaurantCurrency;
        internal string _defaultImage = null;
        /// <summary>
        /// Uses 1200 in the same millisecond unit that the inactivity timeout gets from
        /// TotalMilliseconds.
        /// </summary>
        private Timeout _completedToWaitingTimeout;

        /// <summary>
        /// Reads the host restaurant currency and the placeholder image once. File.ReadAllBytes
        /// throws if Images\noimage.jpg is absent, so the file must exist for construction to
        /// succeed.
        /// </summary>
        internal ScreenStateManager(
            CustomerScreen customerScreen,
            IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext,
            CustomerScreenOrderFactory orderFactory,
            ImagesStorage imagesStorage,
            AppSettings appSettings,
            RecommendationService recommendationService,
            Lazy<RecommendationUIManager> recommendationManager,
            DishAnimationManager dishAnimationManager)
        {
            this.customerScreen = customerScreen;
            this.customerScreenHubContext = customerScreenHubContext;
            this.orderFactory = orderFactory;
            this.imagesStorage = imagesStorage;
            _appSettings = appSettings;
            this.recommendationService = recommendationService;
            _recommendationManager = recommendationManager;
            _dishAnimationManager = dishAnimationManager;
            _logPerformance = appSettings.LogPerformance;
            payScreen = false;
            completedScreen = false;
            paymentOrders = new List<Guid>();
            _inactivityTimeout = new Timeout(OnInactivityTimeout, appSettings.InactivityChangeScreenTimeout.TotalMilliseconds);
            showPaymentScreenOnCompletedOrder = appSettings.ShowPaymentScreenOnCompletedOrder;
            _completedToWaitingTimeout = new Timeout(OnCompletedToWaitingTimeout, 1200);
            _restaurantCurrency = PluginContext.Operations.GetHostRestaurant().Currency;
            SetDefaultImage();

            // The animation manager is initialized only when a positive delay is configured.
            if (appSettings.DishAnimationDelay > 0)
            {
                _dishAnimationManager.Initialize();
            }
        }

        /// <summary>
        /// Builds a JPEG data URI from the image beside the entry assembly, or beside the executing
        /// assembly when there is no entry assembly. ProcessAddedItem uses it when storage has no
        /// image for a product.
        /// </summary>
        private void SetDefaultImage()
        {
            var exePath = Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location;
            var imagePath = Path.GetDirectoryName(exePath) + "\\Images\\noimage.jpg";
            var binaryData = File.ReadAllBytes(imagePath);
            _defaultImage = "data:image/jpeg;base64," + Convert.ToBase64String(binaryData);
        }

        /// <summary>
        /// Stops any pending completed-to-waiting switch and clears all three guard ids and the
        /// completed flag, so the next rebuild no longer treats the screen as completed. payScreen
        /// is left untouched.
        /// </summary>
        internal void CancelPendingCompletedToWaitingTransition()
        {
            if (_completedToWaitingTimeout != null && _completedToWaitingTimeout.Enabled)
            {
                _completedToWaitingTimeout.Stop();
            }

            completedScreenOrderId = null;
            completedScreenTransitionGuardOrderId = null;
            pendingPaymentCloseOrderId = null;
            completedScreen = false;
        }

        internal void OnRestaurantCurrencyChanged(ICurrencySettings newCurrency)
        {
            _restaurantCurrency = newCurrency;
        }

        /// <summary>
        /// Clearing the cache first makes the rebuild below recompute the closed-till state from
        /// the host terminal, because BuildCustomerScreenModel calls UpdateClosedTillScreenState.
        /// </summary>
        internal void OnCafeSessionChanged(EntityChangedEventArgs<ICafeSession> args)
        {
            lock (_screenStateSync)
            {
                PluginContext.Log.Info($"OnCafeSessionChanged: {args.EventType}, session number: {args.Entity?.Number}, cashRegister: {args.Entity?.CashRegister?.Name}");
                InvalidateCashSessionCache();
                UpdateCustomerScreenOrder("OnCafeSessionChanged");
            }
        }

        internal void InvalidateCashSessionCache()
        {
            _cashSessionOpened = null;
        }

        /// <summary>
        /// Infers session state from the current front screen without a query. An open-session
        /// screen means closed, and an order or payment screen means open. Any other screen leaves
        /// the cache as it was, possibly null.
        /// </summary>
        internal void UpdateCashSessionState(IScreen screen)
        {
            if (screen is IOpenCafeSessionScreen)
            {
                _cashSessionOpened = false;
                return;
            }

            if (screen is IScreenWithOrder || screen is IOrderPayScreen)
            {
                _cashSessionOpened = true;
            }
        }

        private bool HasOpenedCashSession()
        {
            if (_cashSessionOpened.HasValue)
            {
                return _cashSessionOpened.Value;
            }

            _cashSessionOpened = CheckOpenedCashSessionOnHostTerminal();
            return _cashSessionOpened.Value;
        }

        /// <summary>
        /// Looks only at cash registers attached to this terminal's points of sale. With none, it
        /// falls back to whether any cafe session is open at all. An exception counts as open, so
        /// the closed-till screen is not shown, and HasOpenedCashSession caches that answer until
        /// the cache is cleared.
        /// </summary>
        private bool CheckOpenedCashSessionOnHostTerminal()
        {
            try
            {
                var hostTerminalPointsOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale();
                var cashRegisters = hostTerminalPointsOfSale?
                    .Where(pointOfSale => pointOfSale.CashRegister != null)
                    .Select(pointOfSale => pointOfSale.CashRegister)
                    .ToArray();

                if (cashRegisters == null || cashRegisters.Length == 0)
                {
                    return !PluginContext.Operations.IsAllCafeSessionsClosed();
                }

                return cashRegisters.Any(cashRegister => PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegister) != null);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Unable to detect cash session state: " + ex.Message);
                return true;
            }
        }

        internal void UpdateClosedTillScreenState()
        {
            customerScreen.IsClosedTillScreen = !HasOpenedCashSession();
        }

        /// <summary>
        /// If an order became current before the timer fired, nothing is reset. Otherwise the
        /// payment and completed flags and all guard ids are cleared, and the screen is rebuilt
        /// without an order.
        /// </summary>
        private void OnCompletedToWaitingTimeout()
        {
            if (currentOrder != null)
            {
                return;
            }

            completedScreen = false;
            payScreen = false;
            completedScreenOrderId = null;
            completedScreenTransitionGuardOrderId = null;
            pendingPaymentCloseOrderId = null;

            PluginContext.Log.Info("OnScreenChanged: delayed waiting-screen update after completed transition.");
            UpdateCustomerScreenOrder("OnScreenChanged");
        }

        /// <summary>
        /// With update false the model is still rebuilt and recommendations are still computed. The
        /// send is suppressed unless a forced update is pending, and the "NO CHANGES" log is
        /// skipped.
        /// </summary>
        public void UpdateCustomerScreenOrder(string eventName, bool update = true)
        {
            // Restarting the timer first means any rebuild with an order postpones the inactivity
            // fallback by a full interval.
            UpdateTimeout();

            // Snapshot taken before the model is changed; comparing serialized forms catches a
            // change in any field.
            var oldJson = customerScreen.ToJson();

            var (addedItem, addedProductId) = BuildCustomerScreenModel();

            // Product ids come from the freshly built order, so they include the line just added.
            var orderProductIds = customerScreen.Order?.Items
                .Where(x => x.ProductId.HasValue)
                .Select(x => x.ProductId.Value)
                .ToHashSet() ?? new HashSet<Guid>();

            var screenUpdate = recommendationService.ComputeScreenUpdate(
                addedItem, orderProductIds, addedProductId,
                currentOrder, customerScreen.Recommendations);

            ApplyRecommendationResult(screenUpdate);

            var newJson = customerScreen.ToJson();

            // ApplyRecommendationResult can set ForceUpdate, which causes a send even when the
            // JSON is unchanged.
            if (newJson != oldJson || customerScreen.ForceUpdate)
            {
                SendCustomerScreenUpdate(eventName, oldJson, newJson, update, addedItem, addedProductId, screenUpdate);
            }
            else if (update)
            {
                PluginContext.Log.Info("NO CHANGES: " + eventName);
            }
        }

        /// <summary>
        /// Records the previous model's top-level lines (Depth 0) as (Id, Amount, Name) and then
        /// replaces the order. A line counts as added only when the order id is unchanged: it is
        /// the last new top-level line whose triple matches no recorded one. Example: previous [A
        /// x1], new [A x2, B x1]; both differ from the record, and LastOrDefault returns B. If the
        /// previous model had no order, nothing counts as added.
        /// </summary>
        private (OrderItem addedItem, Guid addedProductId) BuildCustomerScreenModel()
        {
            (Guid Id, string Amount, string Name)[] lastItems = null;
            var orderId = customerScreen.Order?.Id;

            if (customerScreen.Order?.Items != null)
            {
                lastItems = customerScreen.Order.Items.Where(x => x.Depth == 0)
                    .Select(x => (x.Id, x.Amount, x.Name))
                    .ToArray();
            }

            customerScreen.Order = completedScreen && !showPaymentScreenOnCompletedOrder ? null : orderFactory.MakeOrder(currentOrder, changeSum, _restaurantCurrency, customResultSum);
            customerScreen.IsPaymentScreen = payScreen;
            customerScreen.IsCompletedScreen = completedScreen;
            // This may query the host terminal when the cash-session cache is empty.
            UpdateClosedTillScreenState();
            customerScreen.ScreenRotation = _appSettings.ScreenRotation;
            // Cleared on every rebuild, so a popup is carried only by the rebuild that detected
            // the addition.
            customerScreen.LastAddedItem = null;
            // A different order id, including a change to or from no order, cancels queued dish
            // animations.
            if (_dishAnimationManager != null && orderId != currentOrder?.Id)
            {
                _dishAnimationManager.Cancel();
            }

            var addedItem = lastItems != null && orderId == currentOrder?.Id
                ? customerScreen.Order?.Items?.LastOrDefault(n => !lastItems.Any(i => i.Id == n.Id && i.Amount == n.Amount && i.Name == n.Name) && n.Depth == 0)
                : null;

            // A line with an empty id gets no popup, but it is still returned for recommendations.
            if (addedItem != null && addedItem.Id != Guid.Empty)
            {
                ProcessAddedItem(addedItem);
            }

            // Falls back from the product id to the line id, and to Guid.Empty when nothing was
            // added.
            var addedProductId = addedItem?.ProductId ?? addedItem?.Id ?? default;

            return (addedItem, addedProductId);
        }

        /// <summary>
        /// ShouldClear removes recommendations and forces a send. New screen recommendations are
        /// applied after that, so "clear and set" ends with only the new list.
        /// </summary>
        private void ApplyRecommendationResult(RecommendationScreenUpdate screenUpdate)
        {
            if (screenUpdate == null)
            {
                return;
            }

            if (screenUpdate.ShouldClear)
            {
                customerScreen.Recommendations = null;
                customerScreen.ForceUpdate = true;
            }

            if (screenUpdate.ScreenRecommendations != null)
            {
                customerScreen.Recommendations = screenUpdate.ScreenRecommendations;
            }

            if (screenUpdate.ForceUpdate)
            {
                customerScreen.ForceUpdate = true;
            }
        }

        private void SendCustomerScreenUpdate(string eventName, string oldJson, string newJson,
            bool update, OrderItem addedItem, Guid addedProductId, RecommendationScreenUpdate screenUpdate)
        {
            // With update false, only a pending forced update still leads to a send.
            if (!update && !customerScreen.ForceUpdate)
            {
                PluginContext.Log.Info($"NOT UPDATED: {eventName}: " + JsonConvert.SerializeObject(customerScreen, Formatting.None));
                return;
            }

            // A forced send uses up the flag and clears two guards, so later change-sum values are
            // applied again. pendingPaymentCloseOrderId is left as it is.
            if (customerScreen.ForceUpdate)
            {
                customerScreen.ForceUpdate = false;
                completedScreenOrderId = null;
                completedScreenTransitionGuardOrderId = null;
            }

            var sentImmediately = false; // Прямая передача прям после обновления стейта
            var isSentInCash = false; // Сообщение отправлено в кассе (true) или были только клиентские рэкомендации (false) 

            // Cashier recommendations run only when a line was added. The callbacks pause the
            // inactivity timer and restart it only if an order is still current at that moment.
            if (addedItem != null && screenUpdate?.Recommendations != null)
            {
                _recommendationManager.Value.ManageRecsForCashier(
                    addedItem, screenUpdate.Recommendations, addedProductId, currentOrder?.Id,
                    () => { if (_inactivityTimeout.Enabled) _inactivityTimeout.Stop(); },
                    () => { if (currentOrder != null) _inactivityTimeout.Start(); },
                    out isSentInCash);
            }

            // Client-only recommendations are shown when the cashier path did not send.
            if (!isSentInCash && screenUpdate?.ScreenRecommendations != null)
            {
                _recommendationManager.Value.ShowOnlyClientRecs(
                    addedItem, screenUpdate.ScreenRecommendations, addedProductId, currentOrder?.Id);
            }

            // Exactly one push happens either way. Without cashier recommendations it comes before
            // the log lines; otherwise it comes after them.
            if (screenUpdate?.Recommendations == null)
            {
                customerScreenHubContext.Clients.All.CustomerScreenUpdated(customerScreen);
                sentImmediately = true;
            }

            if (_logPerformance)
            {
                PluginContext.Log.Info(eventName + ": " + newJson);
            }

            // The image is detached only while the model is serialized for the log. It is put back
            // before the deferred push below, so clients still receive it.
            var lastAddedImage = customerScreen.LastAddedItem?.Image;
            if (customerScreen.LastAddedItem?.Image != null)
            {
                customerScreen.LastAddedItem.Image = null; //Убираем поле из лога
            }

            var serializedObject = JsonConvert.SerializeObject(customerScreen, Formatting.None);
            PluginContext.Log.Info($"{eventName}: " + serializedObject);

            if (lastAddedImage != null)
            {
                customerScreen.LastAddedItem.Image = lastAddedImage;
            }

            if (!sentImmediately)
            {
                customerScreenHubContext.Clients.All.CustomerScreenUpdated(customerScreen);
            }

            SettingsService.TryLogPerformance("UpdateCustomerScreenOrder");
        }

        /// <summary>
        /// Hides the order under the lock so the rebuild renders the idle state, then restores it
        /// so order tracking goes on. Because currentOrder is null during that rebuild,
        /// UpdateTimeout does not restart the timer.
        /// </summary>
        private void OnInactivityTimeout()
        {
            lock (_screenStateSync)
            {
                var order = currentOrder;
                currentOrder = null;
                UpdateCustomerScreenOrder("UpdateTimeout");
                currentOrder = order;
            }
        }

        /// <summary>
        /// Stop followed by Start gives every rebuild with an order a full new interval. With no
        /// order, the timer stays stopped.
        /// </summary>
        private void UpdateTimeout()
        {
            if (_inactivityTimeout.Enabled)
            {
                _inactivityTimeout.Stop();
            }

            if (currentOrder == null)
            {
                return;
            }

            _inactivityTimeout.Start();
        }

        /// <summary>
        /// Вычисляет параметры отображения для extended popup на экране для картинки в Brarovo.Front.Api.DigitalSignage_Win/Images
        /// </summary>
        /// <param name="addedItem">Добавленный в заказ блюд</param>
        private void ProcessAddedItem(OrderItem addedItem)
        {
            // Only product lines that are not deleted are used. With no current order the list is
            // empty.
            IEnumerable<IOrderProductItem> orderProductItem = currentOrder?.Items
                .OfType<IOrderProductItem>()
                .Where(x => x.DeletionMethod == null)
                ?? new List<IOrderProductItem>();

            // A product line matches when "Name Size", trimmed, equals the added line's name and
            // its product id equals the line's Id or ProductId. Example: "Latte" with size "L"
            // gives "Latte L"; with no size, "Latte " is trimmed to "Latte".
            var productItem =
                orderProductItem
                .FirstOrDefault(x => (x.Product.Name + " " + x.Size?.Name).Trim() == addedItem.Name &&
                                (x.Product?.Id == addedItem.Id || x.Product?.Id == addedItem.ProductId));

            // A compound line with the same id supplies its primary component's product when no
            // product line matched.
            var composite = currentOrder?.Items
                .OfType<IOrderCompoundItem>()
                .FirstOrDefault(x => x.Id == addedItem.Id);

            IProduct product = productItem?.Product ?? composite?.PrimaryComponent?.Product;
            // Looked up by product number and size name. A blank result switches to the
            // placeholder data URI under the name noimage.jpg.
            var image = imagesStorage.GetData(product?.Number, productItem?.Size?.Name);
            var imageName = image;
            if (string.IsNullOrWhiteSpace(image))
            {
                imageName = "noimage.jpg";
                image = _defaultImage;
            }

            // Allergen groups are fetched only when a product was found.
            var allergenGroups = product == null ? null : PluginContext.Operations.GetAllergenGroupsByProductIds(new[] { product.Id });

            // The popup id falls back to the added line's id. The amount is truncated to int (1.5
            // becomes 1) and is 0 when no product line matched.
            var popup = new PopupProduct(product?.Id ?? addedItem.Id, product, image, imageName, (int)(productItem?.Amount ?? 0),
                allergenGroups, productItem?.Size?.Name ?? composite?.Size?.Name);

            // With animations enabled, the popup is queued instead of being set on the model
            // directly.
            if (_dishAnimationManager != null && _dishAnimationManager.IsEnabled)
            {
                _dishAnimationManager.Schedule(popup);
            }
            else
            {
                customerScreen.LastAddedItem = popup;
            }

            // Discounts are handled for each processed addition, using the full list of
            // non-deleted product lines.
            recommendationService.ManageDiscounts(currentOrder?.Id, addedItem, orderProductItem);
        }
    }
}
