/*
 * Connects the point-of-sale notification streams to a customer-facing display and pushes each new
 * display state to every SignalR client. Screen, payment, change-sum, currency, cafe-session and
 * order events update shared state: the shown order, the payment and completed flags, the
 * completed-order markers and the list of orders that reached payment. Most handlers change that
 * state under one lock and then call UpdateCustomerScreenOrder. That method rebuilds the
 * CustomerScreen model in place, finds a newly added item for a popup, computes recommendations
 * and broadcasts when the serialized state changed or an update is forced. Subscribe must be
 * called after construction, and Dispose ends the subscriptions and stops the timers.
 */
namespace Brarovo.Front.Api.DigitalSignage.Services
{
    using Microsoft.AspNetCore.SignalR;
    using Newtonsoft.Json;
    using Brarovo.Front.Api.Data.Assortment;
    using Brarovo.Front.Api.Data.Common;
    using Brarovo.Front.Api.Data.Device;
    using Brarovo.Front.Api.Data.Organization;
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.Data.Payments;
    using Brarovo.Front.Api.Data.Screens;
    using Brarovo.Front.Api.DigitalSignage.Helpers;
    using Brarovo.Front.Api.DigitalSignage.Models;
    using Brarovo.Front.Api.DigitalSignage.Models.Recommendation;
    using Brarovo.Front.Api.DigitalSignage.Properties;
    using Brarovo.Front.Api.DigitalSignage.Hubs;
    using Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces;
    using Brarovo.Front.Api.DigitalSignage.Settings;
    using Brarovo.Front.Api.DigitalSignage.Storage;
    using Brarovo.Front.Api.DigitalSignage.Windows;
    using Brarovo.Front.Api.Extensions;
    using Brarovo.Front.Api.OperationContexts;
    using Brarovo.Front.Api.UI;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Windows;
    using System.Linq;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Reactive.Linq;
    using System.Reactive.Disposables;
    using Brarovo.Front.Api.Exceptions;
    
    public class NotifiersService: IDisposable
    {
        /// <summary>
        /// The single display model. Every update mutates this instance in place, and the same
        /// instance is sent to all hub clients.
        /// </summary>
        private readonly CustomerScreen customerScreen;
        /// <summary>
        /// Broadcasts through CustomerScreenUpdated to all connected clients at once; there is no
        /// per-client targeting.
        /// </summary>
        private readonly IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext;
        /// <summary>
        /// Turns the current order, change sum, currency and optional discounted sum into the order
        /// model the display shows.
        /// </summary>
        private readonly CustomerScreenOrderFactory orderFactory;
        /// <summary>
        /// Holds every notification subscription made in Subscribe, so Dispose can end them
        /// together.
        /// </summary>
        private readonly CompositeDisposable disposableObjects;

        private ICurrencySettings currencySettings;
        /// <summary>
        /// The order whose content the display shows; null means the display has no order to show.
        /// Some code paths swap it for one update and restore it afterwards, because
        /// UpdateCustomerScreenOrder and UpdateTimeout read it.
        /// </summary>
        private IOrder currentOrder;
        /// <summary>
        /// Id of the order shown after the last handled event. OnScreenChanged compares it with the
        /// new screen's order to notice that the cashier has left a paid order.
        /// </summary>
        private Guid? lastOrderId;
        /// <summary>
        /// Change amount shown on the display. It is set only by OnChangeSumChanged and reset to
        /// zero on every screen change.
        /// </summary>
        private decimal changeSum;
        /// <summary>
        /// Discounted total computed on the payment screen and passed to MakeOrder. It is null
        /// right after a payment update starts, and zero after a screen change or when a discount
        /// is ignored.
        /// </summary>
        private decimal? customResultSum;
        /// <summary>
        /// The comparison is exact and case-sensitive, so only "API_mode" enables it. In this mode
        /// OnOrderChanged follows orders changed on the chosen terminals instead of only the order
        /// on screen.
        /// </summary>
        private readonly bool isApiMode;
        /// <summary>
        /// Guards the screen state fields between handlers that can be raised on different threads.
        /// </summary>
        private readonly object _screenStateSync = new object();

        /// <summary>
        /// Order external-data key that stores the id of the first terminal that claimed an order
        /// for hiding. The stored value is a terminal id.
        /// </summary>
        private const string TERMINAL_ID_SAVE_KEY = "TerminalLastSaveTime"; 

        //externalData from BRARATRO Transport Plugin. Hide Order for Terminal A and Show in Terminal B
        private readonly ExternalDataToHideOrderSettings externalDataToHideOrderSettings;
        
        //Get external data and show payment screen
        private readonly ExternalDataToShowPaymentScreen externalDataToShowPaymentScreenSettings;
        
        /// <summary>
        /// True while the display should show the payment view. It is set from IOrderPayScreen,
        /// from payment updates, from external data, or from paymentOrders when
        /// keepConfirmationScreenAfterBack is on.
        /// </summary>
        private bool payScreen;

        /// <summary>
        /// Mostly set true for a single update and cleared right after, so it marks one thank-you
        /// frame. The pending-close branch of OnOrderChanged leaves it true until the next screen
        /// change clears it.
        /// </summary>
        private bool completedScreen;
        /// <summary>
        /// Cached cash-session state. Null means unknown and makes HasOpenedCashSession query the
        /// host terminal.
        /// </summary>
        private bool? _cashSessionOpened;
        /// <summary>
        /// Order whose completion frame was shown. Later Bill or Closed snapshots and change sums
        /// for it are ignored so the cart is not rebuilt.
        /// </summary>
        private Guid? completedScreenOrderId;
        /// <summary>
        /// While set, OnOrderChanged drops updates for the current order, and OnScreenChanged keeps
        /// completedScreenOrderId and sends its frame with update=false. OnScreenChanged clears it
        /// at its end, and a forced broadcast clears it too.
        /// </summary>
        private Guid? completedScreenTransitionGuardOrderId;

        /// <summary>
        /// Previous paid order that the cashier left but that was not yet seen as closed. When a
        /// closed, fully paid snapshot for it arrives, OnOrderChanged shows the completed frame.
        /// </summary>
        private Guid? pendingPaymentCloseOrderId;

        /// <summary>
        /// Inactivity timer. Its callback sends a frame without an order, and UpdateTimeout
        /// restarts it on every update.
        /// </summary>
        private Timeout? timeout;
        
        //Set Confirmation Screen after closing payment screen
        private List<Guid> paymentOrders;
        /// <summary>
        /// Used with paymentOrders: ids of orders that reached the payment view. Going back from
        /// payment keeps the payment view for those orders until they close or the cafe session
        /// closes.
        /// </summary>
        private bool keepConfirmationScreenAfterBack;
        /// <summary>
        /// When true, closed orders stay on the display and completedScreen no longer blanks the
        /// order.
        /// </summary>
        private bool showPaymentScreenOnCompletedOrder;
        /// <summary>
        /// Delay of the completed-to-waiting timer: the thank-you frame stays at least 1200 ms
        /// before the waiting screen is sent.
        /// </summary>
        private const int CompletedScreenMinDisplayMs = 1200;

        private bool _logPerformance;
        /// <summary>
        /// Ids of the terminals whose names appear in TerminalNames. When this is empty, only the
        /// host terminal counts as "own" in API mode.
        /// </summary>
        private Guid[] _terminalIds;
        private AppSettings _appSettings;
        private ImagesStorage _imagesStorage;
        private RecommendationStorage _recommendationStorage;
        private ActiveRecommendationStorage _activeRecommendationStorage;
        /// <summary>
        /// Data URI of the bundled noimage.jpg, used whenever no product or recommendation image is
        /// found.
        /// </summary>
        private string _defaultImage;
        private readonly RecommendationService _recommendationService;
        /// <summary>
        /// Popup waiting for the dish-animation delay. A newer added item replaces it, so only the
        /// latest one is sent.
        /// </summary>
        private PopupProduct? _pendingDishAnimation;
        /// <summary>
        /// Null when DishAnimationDelay is not positive; popups are then attached to the next
        /// broadcast at once.
        /// </summary>
        private Timeout? _dishAnimationTimeout;
        /// <summary>
        /// Fires CompletedScreenMinDisplayMs after start and moves the display to the waiting
        /// screen if no order has appeared meanwhile.
        /// </summary>
        private Timeout? _completedToWaitingTimeout;

        public NotifiersService(
            CustomerScreen customerScreen,
            IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext, CustomerScreenOrderFactory orderFactory,
            ImagesStorage imagesStorage,
            RecommendationStorage recommendationStorage,
            ActiveRecommendationStorage activeRecommendationStorage,
            AppSettings appSettings)
        {
            this.customerScreen = customerScreen ?? throw new ArgumentNullException(nameof(customerScreen));
            this.customerScreenHubContext = customerScreenHubContext ?? throw new ArgumentNullException(nameof(customerScreenHubContext));
            this.orderFactory = orderFactory ?? throw new ArgumentNullException(nameof(orderFactory));
            disposableObjects = new CompositeDisposable();

            // Currency is read once here; RestaurantChanged replaces it later through
            // OnCurrencyChanged.
            currencySettings = PluginContext.Operations.GetHostRestaurant().Currency;
            isApiMode = appSettings.TerminalMode == "API_mode";
            _logPerformance = appSettings.LogPerformance;
            payScreen = false;
            completedScreen = false;
            paymentOrders = new List<Guid>();
            // The inactivity callback sends one frame with no order, so the display shows its idle
            // view, then restores currentOrder so later events still see it. With the order null,
            // UpdateTimeout leaves the timer stopped, so the callback fires once per period of
            // activity.
            timeout = new Timeout(() =>
            {
                lock (_screenStateSync)
                {
                    var tmp = currentOrder;
                    currentOrder = null;
                    UpdateCustomerScreenOrder("UpdateTimeout");
                    currentOrder = tmp;
                }
            }, appSettings.InactivityChangeScreenTimeout.TotalMilliseconds);
            
            externalDataToHideOrderSettings = appSettings.UseExternalDataToHideOrder;
            externalDataToShowPaymentScreenSettings = appSettings.UseExternalDataToShowPaymentScreen;
            keepConfirmationScreenAfterBack = appSettings.KeepConfirmationScreenAfterBack;
            showPaymentScreenOnCompletedOrder = appSettings.ShowPaymentScreenOnCompletedOrder;
            // Names are matched exactly. For example, TerminalNames ["Bar"] with terminals "Bar"
            // and "Hall" yields one id, and a name that matches no terminal adds nothing.
            _terminalIds = PluginContext.Operations.GetTerminals().Where(t => appSettings.TerminalNames.Contains(t.Name)).Select(t => t.Id).ToArray();
            _appSettings = appSettings;
            _imagesStorage = imagesStorage;
            _recommendationStorage = recommendationStorage;
            _activeRecommendationStorage = activeRecommendationStorage;
            // The delay is in seconds, so 2 becomes a 2000 ms timer; zero or a negative value
            // leaves the timer null.
            if (appSettings.DishAnimationDelay > 0)
            {
                _dishAnimationTimeout = new Timeout(() => SendPendingDishAnimation(), appSettings.DishAnimationDelay * 1000);
            }
            
            // This callback does nothing if an order is showing again. Otherwise it clears every
            // completed and payment marker and sends the waiting-screen frame.
            _completedToWaitingTimeout = new Timeout(() =>
            {
                if (currentOrder != null) return;
                completedScreen = false;
                payScreen = false;
                completedScreenOrderId = null;
                completedScreenTransitionGuardOrderId = null;
                pendingPaymentCloseOrderId = null;
                PluginContext.Log.Info("OnScreenChanged: delayed waiting-screen update after completed transition.");
                UpdateCustomerScreenOrder("OnScreenChanged");
            }, CompletedScreenMinDisplayMs);
            // Must run before the RecommendationService is built, because the service receives
            // _defaultImage.
            SetDefaultImage();
            _recommendationService = new RecommendationService(recommendationStorage, activeRecommendationStorage, imagesStorage, appSettings, _defaultImage);
        }

        private void SetDefaultImage()
        {
            // The path is taken next to the entry assembly, or next to this assembly when there is
            // no entry assembly, and is joined with backslashes. ReadAllBytes throws if the file
            // is absent, which fails construction.
            var path = System.IO.Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location) + "\\Images\\noimage.jpg";
            PluginContext.Log.Info(path);
            var base64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(path));
            _defaultImage = $@"data:image/jpeg;base64," + base64;
            
        }
        
        /// <summary>
        /// Call once after construction. Each subscription goes into disposableObjects so Dispose
        /// ends it, and the last two calls set the closed-till flag before the first event arrives.
        /// </summary>
        public void Subscribe()
        {

            PluginContext.Log.Info($@"Config isApiMode: {isApiMode}, version: 1.4");
            PluginContext.Log.Info($@"AppSettings: {Newtonsoft.Json.JsonConvert.SerializeObject(_appSettings, Newtonsoft.Json.Formatting.None)}");
            disposableObjects.Add(
                PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged));
            disposableObjects.Add(
                PluginContext.Notifications.PaymentScreenUpdated.Subscribe(OnPaymentScreenUpdated));
            disposableObjects.Add(
                PluginContext.Notifications.ChangeSumChanged.Subscribe(OnChangeSumChanged));
            disposableObjects.Add(
                PluginContext.Notifications.RestaurantChanged.Subscribe(r => OnCurrencyChanged(r.Currency)));
            disposableObjects.Add(
                PluginContext.Notifications.CafeSessionChanged.Subscribe(OnCafeSessionChanged));

            // Session closing drops all per-order data: stored discounts, active recommendations
            // and the orders that reached payment. The cache is reset so the next update queries
            // the session state again.
            disposableObjects.Add(
                PluginContext.Notifications.CafeSessionClosing.Subscribe(r =>
                {
                    DiscountStorage.RemoveAllData();
                    _activeRecommendationStorage.Clear();
                    lock (_screenStateSync)
                    {
                        paymentOrders.Clear();
                    }
                    InvalidateCashSessionCache();
                    PluginContext.Log.Info("CafeSessionClosing: all order state collections cleared.");
                }));
            
            disposableObjects.Add(
                PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged));

            InvalidateCashSessionCache();
            UpdateClosedTillScreenState();

        }

        /// <summary>
        /// Shows a discounted total when exactly one payment is chosen whose type carries an active
        /// discount type. The original and discounted sums are stored in DiscountStorage per order
        /// and payment type, so later updates for the same total reuse the stored pair.
        /// </summary>
        private void OnPaymentScreenUpdated((IPaymentScreenUpdatedContext, IViewManager) tuple)
        {
            lock (_screenStateSync)
            {
            var orderId = tuple.Item1?.OrderId;
            var payments = tuple.Item1?.Payments;
            // Cleared first, so an early return does not carry a discounted sum from an earlier
            // payment update into the next frame.
            customResultSum = null;
            payScreen = true;
            // Records the order as having reached payment, which lets
            // keepConfirmationScreenAfterBack restore the payment view later.
            if (currentOrder != null && !paymentOrders.Contains(currentOrder.Id))
            {
                paymentOrders.Add(currentOrder.Id);
            }
            
            try
            {
                // Payment updates for an order other than the displayed one only set the flags
                // above and send nothing.
                if (orderId == currentOrder?.Id)
                {
                    // Null, empty or multiple payments all give a count other than 1, so for
                    // example two payment types return here and the full sum stays on screen.
                    if (payments?.Count != 1)
                    {
                        //Если выбрана комбинация типов оплат - проверяем пропадание кнопки скидки (только 1 оплата картой)
                        //Если при несколько типов оплат пропадает типа со скидкой, но остается остальные 
                        // - сумма считается как полная, а не со "скидкой"
                        return;
                    }

                    var paymentType = payments.First().Type;
                    var discountType = paymentType?.DiscountType;
                    // The discount counts only if the type is present, not deleted and active, and
                    // the payment type is enabled and visible.
                    if (paymentType == null || discountType == null || discountType.Deleted || !discountType.IsActive || !paymentType.IsEnabled || paymentType.IsHidden)
                    {
                        return;
                    }
                    // This local shadows the field from here on; it is a fresh read by id. The
                    // field currentOrder is not changed, and a missing order makes the call throw
                    // into the catch below.
                    var currentOrder = PluginContext.Operations.GetOrderById(orderId.Value);
                    // A discount of this type already on the order means ResultSum already
                    // includes it, so no override is shown.
                    var discountAlreadyApplied = currentOrder.Discounts.Any(d => d.DiscountType.Id == discountType.Id);
                    if (discountAlreadyApplied)
                    {
                        return;
                    }
                    var newOrderSum = payments.First().Sum;
                    // If the payment sum equals the order total there is nothing discounted to
                    // show.
                    if (currentOrder.ResultSum == newOrderSum)
                    {
                        return;
                    }
                    var currentTerminal = PluginContext.Operations.GetHostTerminal().Id;
                    var isDelivery = currentOrder is IDeliveryOrder;
                    
                    PluginContext.Log.Info($"OnPaymentScreenUpdated - OrderId: {currentOrder.Id}, isDelivery: {isDelivery} Current terminal: {currentTerminal}. Update for terminal: {currentOrder.LastChangedTerminalId}");

                    var discount = DiscountStorage.GetData(orderId.Value, paymentType.Id);
                    // A zero payment sum is stored as an ignored discount; later updates for this
                    // order and payment type then show no override.
                    var ignoreDiscount = newOrderSum == decimal.Zero;
                    if (discount == null)
                    {
                        DiscountStorage.AddData(new DiscountData
                        {
                            OrderId = currentOrder.Id,
                            DiscountTypeId = discountType.Id,
                            ResultSum = currentOrder.ResultSum,
                            ResultSumAfterDiscount = newOrderSum,
                            PaymentTypeId = paymentType.Id,
                            Ignore = ignoreDiscount,
                        });
                        // Example: ResultSum 100 and payment sum 90 store the pair (100, 90) and
                        // set customResultSum to 90 for the display.
                        customResultSum = newOrderSum;
                        DiscountStorage.Save();
                        if (ignoreDiscount)
                        {
                            this.customResultSum = default(decimal);
                            return;
                        }
                    }
                    else 
                    {
                        if (discount.Ignore)
                        {
                            this.customResultSum = default(decimal);
                            return;
                        }
                        // If the order total changed since the stored pair (for example 100 became
                        // 120 after an item was added), the pair is replaced. Otherwise the stored
                        // discounted sum is reused.
                        if (currentOrder.ResultSum != discount.ResultSum)
                        {
                            DiscountStorage.Remove(discount);
                            DiscountStorage.AddData(new DiscountData
                            {
                                OrderId = currentOrder.Id,
                                DiscountTypeId = discountType.Id,
                                ResultSum = currentOrder.ResultSum,
                                ResultSumAfterDiscount = newOrderSum,
                                PaymentTypeId = paymentType.Id,
                                Ignore = ignoreDiscount,
                            });
                            customResultSum = newOrderSum;
                            DiscountStorage.Save();
                        }
                        else
                        {
                            customResultSum = discount.ResultSumAfterDiscount;
                        }
                    }

                    // Reached only when a discounted sum was set; the ignore and equal-sum paths
                    // return earlier without an update.
                    UpdateCustomerScreenOrder("OnPaymentScreenUpdated");
                }
            }
            catch (Exception ex)
            {
                // The lock is released when the catch ends, so a failing lookup leaves the flags
                // set above in place.
                PluginContext.Log.Error($"OnPaymentScreenUpdated {orderId}: {ex}");
                // Ignore error.
                // User's trying to pay for an order that has been deleted.
            }
            }
        }

        private void OnScreenChanged(IScreen screen)
        {
            // This event can be raised from different threads.
            // Keep screen/order/payScreen/completedScreen updates atomic to avoid post-completed flashes
            // like "All products -> Thanks for your order -> All products".
            lock (_screenStateSync)
            {
            // completedScreenOrderId survives only if the pending-close branch of OnOrderChanged
            // set the guard after the previous screen change; otherwise the old completion marker
            // is dropped.
            if (!completedScreenTransitionGuardOrderId.HasValue)
            {
                completedScreenOrderId = null;
            }
            SettingsService.TryLogPerformance("OnScreenChanged");
            if (screen == null)
                throw new ArgumentNullException(nameof(screen));

            // Screens without an order give null here.
            currentOrder = (screen as IScreenWithOrder)?.Order;
            // The session cache is updated from the screen type before any frame is built, so the
            // closed-till flag in the update matches this screen.
            UpdateCashSessionState(screen);
            // Any screen with an order stops the pending waiting-screen timer and clears the
            // completed markers, including the guard.
            if (currentOrder != null)
            {
                CancelPendingCompletedToWaitingTransition();
            }
            PluginContext.Log.Info($"OnScreenChanged currentOrder: {currentOrder?.Number}");
            // Leaving payment: payScreen is still true from the previous screen, and the new
            // screen's order differs from the last shown one.
            if (!completedScreenOrderId.HasValue && payScreen)
            { 
                if(currentOrder?.Id != lastOrderId && lastOrderId != null)
                {
                    // Set before the close checks, so that if the order is not closed yet, a later
                    // OnOrderChanged for it can still show the completed frame.
                    pendingPaymentCloseOrderId = lastOrderId;
                    var lastOrder = PluginContext.Operations.TryGetOrderById(lastOrderId.Value);
                    // A missing previous order, for example a deleted one, drops all completion
                    // markers.
                    if (lastOrder == null)
                    {
                        PluginContext.Log.Info("skip completedScreen");
                        completedScreenOrderId = null;
                        completedScreenTransitionGuardOrderId = null;
                        pendingPaymentCloseOrderId = null;
                    }
                    else
                    {
                        // Closed means BillTime is set, there is at least one payment, every
                        // payment is Paid, and the status is Closed or Bill. For example, payments
                        // [Paid, Paid] with status Bill count; one pending payment does not. The
                        // fast-food variant also requires the new screen's order to be fast food.
                        var isFastFoodClosed = currentOrder is { IsFastFoodOrder: true } &&
                                               lastOrder.BillTime.HasValue && lastOrder.Payments.Any() && lastOrder.Payments.All(x => x.Status == PaymentStatus.Paid) &&
                                               ((lastOrder.Status == OrderStatus.Closed || lastOrder.Status == OrderStatus.Bill));
                        var isOrderClosed = lastOrderId != null && lastOrder.Id == lastOrderId &&
                                            lastOrder.BillTime.HasValue && lastOrder.Payments.Any() && lastOrder.Payments.All(x => x.Status == PaymentStatus.Paid) &&
                                            ((lastOrder.Status == OrderStatus.Closed || lastOrder.Status == OrderStatus.Bill));
                        PluginContext.Log.Info($"OnScreenChanged {lastOrder.Number} isFastFoodClosed: {isFastFoodClosed}, isOrderClosed: {isOrderClosed}");
                        if (isFastFoodClosed || isOrderClosed)
                        {
                            // Mark for skip BEFORE the paid snapshot update; otherwise OnOrderChanged(Paid) can rebuild proefchop.
                            completedScreenOrderId = lastOrderId.Value;
                            completedScreenTransitionGuardOrderId = lastOrderId.Value;

                            // The completed frame is built with the previous order. With
                            // showPaymentScreenOnCompletedOrder off, the display order is null,
                            // which gives the thank-you view.
                            completedScreen = true;
                            payScreen = false;
                            
                            if (lastOrderId != null)
                            {
                                currentOrder = lastOrder;
                            }
                            // Keep the completed screen as the latest stable state while closing the order.
                            UpdateCustomerScreenOrder("OnScreenChanged");

                            // The flags and the new screen's order are restored, so the rest of
                            // the method handles the new screen normally.
                            completedScreen = false;
                            payScreen = false;
                            pendingPaymentCloseOrderId = null;
                            currentOrder = (screen as IScreenWithOrder)?.Order;
                        }
                    }
                }
            }
            // payScreen now reflects only the new screen, before the back-navigation rule below
            // may turn it on again.
            if (screen is IOrderPayScreen)
            {
                PluginContext.Log.Info("IOrderPayScreen");
                payScreen = true;
            }
            else
            {
                payScreen = false;
            }

            if (currentOrder != null)
            {
                if (payScreen)
                {
                    if (!paymentOrders.Contains(currentOrder.Id))
                    {
                        paymentOrders.Add(currentOrder.Id);
                    }
                }
                else
                {
                    // Returning from payment keeps the payment view for orders recorded in
                    // paymentOrders.
                    if (keepConfirmationScreenAfterBack)
                    {
                        payScreen = paymentOrders.Contains(currentOrder.Id);
                    }
                    // Reads as (Closed and the option off) or Deleted, so deleted orders are
                    // always hidden and closed ones only without the option.
                    if (currentOrder.Status ==OrderStatus.Closed && !showPaymentScreenOnCompletedOrder || currentOrder.Status == OrderStatus.Deleted)
                    {
                        currentOrder = null;
                    }
                }
            }

            // Becomes null when no order is shown, which turns off the leave-payment check above
            // for the next screen change.
            lastOrderId = currentOrder?.Id;
            changeSum = default;
            // A screen change discards the change and discounted sums from the previous screen.
            customResultSum = default(decimal);

                // While the guard is set, the new frame is built with update=false, so it is
                // logged but not sent unless forced, and the completed frame stays on the display.
                // The guard is then cleared.
                UpdateCustomerScreenOrder("OnScreenChanged", !completedScreenTransitionGuardOrderId.HasValue);
                completedScreenTransitionGuardOrderId = null;

                completedScreen = false;
            }
        }

        private void ScheduleDelayedWaitingScreenUpdate()
        {
            if (_completedToWaitingTimeout == null)
            {
                return;
            }
            if (_completedToWaitingTimeout.Enabled)
            {
                _completedToWaitingTimeout.Stop();
            }
            _completedToWaitingTimeout.Start();
        }

        /// <summary>
        /// Stops the waiting-screen timer and clears every completion marker. Called when an order
        /// appears, so a late timer cannot blank it.
        /// </summary>
        private void CancelPendingCompletedToWaitingTransition()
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

        private void OnOrderChangedByTimer()
        {
            var orderId = currentOrder?.Id; 
            if (orderId == null)
            {
                return;
            }

            try
            {
                currentOrder = PluginContext.Operations.GetOrderById(orderId.Value);
        
                if (currentOrder.Status == OrderStatus.Closed)
                {
                    completedScreen = true;
                    if (paymentOrders.Contains(currentOrder.Id))
                    {
                        paymentOrders.Remove(currentOrder.Id);
                    }
                }
                if (keepConfirmationScreenAfterBack)
                {
                    payScreen = paymentOrders.Contains(currentOrder.Id);
                }
                
                UpdateCustomerScreenOrder("OnOrderChangedByTimer");
                completedScreen = false;
            }
            catch (Exception)
            {
                PluginContext.Log.Warn($"Unable to find an order by product {orderId.Value}");
            }
        }

        /// <summary>
        /// Works through ordered checks, and the first branch that matches returns: pending close,
        /// echo of a completed order, non-API recovery, completion, and then the normal path for
        /// the current order or API-mode orders.
        /// </summary>
        private void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            lock (_screenStateSync)
            {
            SettingsService.TryLogPerformance("OnOrderChanged");
            var order = args.Entity;
            PluginContext.Log.Info($"OnOrderChanged - EventType: {args.EventType}, OrderId: {order.Id}, isFastFood : {order.IsFastFoodOrder}, Number : {order.Number} status: {order.Status}, {lastOrderId}");
            if (_logPerformance)
            {
                // ReferenceLoopHandling.Ignore skips back-references in the order graph instead of
                // throwing during serialization.
                PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(order, Newtonsoft.Json.Formatting.None,
                    new JsonSerializerSettings()
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    }));
            }

            // Catches the close of the order the cashier left during payment. It sends a completed
            // frame and leaves completedScreen and the guard set, so other updates are held back
            // until the next screen change.
            if (pendingPaymentCloseOrderId.HasValue && order.Id == pendingPaymentCloseOrderId.Value)
            {
                var isPendingClosed =
                    ((order.BillTime != null) &&
                     order.Payments.Any() &&
                     order.Payments.All(x => x.Status == PaymentStatus.Paid) &&
                     ((order.Status == OrderStatus.Closed || order.Status == OrderStatus.Bill)));
                if (isPendingClosed)
                {
                    PluginContext.Log.Info($"OnOrderChanged pending close captured for order {order.Number} ({order.Status}). Show completed screen.");
                    currentOrder = order;
                    completedScreen = true;
                    payScreen = false;
                    completedScreenOrderId = order.Id;
                    completedScreenTransitionGuardOrderId = order.Id;
                    pendingPaymentCloseOrderId = null;

                    UpdateCustomerScreenOrder("OnOrderChanged");
                    return;
                }
            }

            if (completedScreenOrderId.HasValue && order.Id == completedScreenOrderId.Value)
            {
                // After closing, Braratro often sends more Bill/Closed snapshots for the same order id.
                // Those must not rebuild the cart (e.g. proefchop) while completedScreen is still true.
                if (order.Status == OrderStatus.Bill || order.Status == OrderStatus.Closed)
                {
                    PluginContext.Log.Info($"OnOrderChanged: skip post-completed echo for order {order.Number} ({order.Status}).");
                    return;
                }
            }

            // A closed order leaves paymentOrders, so going back no longer brings its payment view
            // back.
            if (order.Status == OrderStatus.Closed)
            {
                if (paymentOrders.Contains(order.Id))
                { 
                    paymentOrders.Remove(order.Id);   
                }
            }
            var currentTerminal = PluginContext.Operations.GetHostTerminal().Id;

            // Non-API recovery: if the display is stuck on a Bill or Closed order while this
            // terminal changes a different New or Bill order, and the payment view is not showing,
            // the display switches to that order.
            if (!isApiMode && currentOrder != null && order.Id != currentOrder.Id)
            {
                if (order.LastChangedTerminalId == currentTerminal &&
                    (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill))
                {
                    if (currentOrder.Status == OrderStatus.Bill || currentOrder.Status == OrderStatus.Closed)
                    {
                        if (!payScreen)
                        {
                            PluginContext.Log.Warn($"OnOrderChanged recovery: switching currentOrder from {currentOrder.Number} ({currentOrder.Status}) " +
                                $"to {order.Number} ({order.Status}) on terminal {currentTerminal}.");
                            currentOrder = order;
                            payScreen = false;
                            completedScreen = false;
                            completedScreenOrderId = null;
                            completedScreenTransitionGuardOrderId = null;
                            pendingPaymentCloseOrderId = null;
                            lastOrderId = currentOrder.Id;
                            changeSum = default;
                            customResultSum = default(decimal);
                            UpdateCustomerScreenOrder("OnOrderChanged");
                            return;
                        }
                    }
                }
            }
            // True for the displayed order, or, in API mode, for any order last changed on the
            // host terminal.
            var commonCondition = (order.Id == currentOrder?.Id || (isApiMode && order.LastChangedTerminalId == currentTerminal));
                
                
            // Unlike the close check in OnScreenChanged, this one does not require at least one
            // payment, so a fast-food order with BillTime set and no payments also counts.
            var isFastFoodCompleted = commonCondition &&
                                      currentOrder is { IsFastFoodOrder: true } && order.BillTime != null &&
                                      order.Payments.All(x => x.Status == PaymentStatus.Paid) &&
                                      ((order.Status == OrderStatus.Closed || order.Status == OrderStatus.Bill));
            // Needs status Closed, and the changed order must be the last shown one.
            var isOrderCompleted = commonCondition && 
                                   lastOrderId != null &&
                                   order.Id == lastOrderId && (order.Status == OrderStatus.Closed);

                
            PluginContext.Log.Info($"Current Order  - {currentOrder?.Number} {currentOrder?.Status} isFastFood : {currentOrder?.IsFastFoodOrder}, BillTime: {order.BillTime}, isOrderClosed: {isOrderCompleted}, isFastFoodClosed: {isFastFoodCompleted}");

            // A completion that was already shown is skipped. Otherwise the frame is built with
            // update=false, so it goes out only if recommendations force an update.
            if (isOrderCompleted || isFastFoodCompleted)
            {
                if (completedScreenOrderId.HasValue)
                {
                    PluginContext.Log.Info("skip because of completedScreenOrderId " + order.Number);
                    return;
                }
                UpdateCustomerScreenOrder("OnOrderChanged", false);
                return;
            }
            else if (order.Id == currentOrder?.Id || isApiMode)
            {
                // While a completed frame stands, an order created for a different id is ignored.
                if (args.EventType == EntityEventType.Created &&
                    completedScreenOrderId.HasValue && order.Id != completedScreenOrderId)
                {
                    return;
                }

                // The transition guard blocks every normal update until the next screen change or
                // a forced broadcast clears it.
                if (completedScreenTransitionGuardOrderId.HasValue)
                {
                    PluginContext.Log.Info($"OnOrderChanged: skip because of completedScreenTransitionGuardOrderId. changedOrder={order.Number}, currentOrder={currentOrder?.Number}");
                    return;
                }

                completedScreenOrderId = null;

                try
                {
                    var isDelivery = order is IDeliveryOrder;
                    PluginContext.Log.Info($"OnOrderChanged - EventType: {args.EventType}, OrderId: {order.Id}, status: {order.Status}, isDelivery: {isDelivery}, Current terminal: {currentTerminal}. Update for terminal: {order.LastChangedTerminalId}");
                    // With configured terminals, "other" means outside that list; otherwise it
                    // means any terminal but the host. For example, an empty list and an order
                    // changed on the host give false.
                    var isOtherTerminal = _terminalIds.Any() ? !_terminalIds.Contains(order.LastChangedTerminalId) : order.LastChangedTerminalId != currentTerminal;
                   
                    if (isApiMode && isOtherTerminal)
                        return;
                    
                    if (isApiMode && !_terminalIds.Any() && order.LastChangedTerminalId != currentTerminal)
                        return;
                    
                    // API mode never shows delivery orders.
                    if (isApiMode && isDelivery)
                        return;

                    // A change to the displayed order, or any new order, cancels a pending move to
                    // the waiting screen.
                    if (order.Id == currentOrder?.Id || order.Status == OrderStatus.New)
                    {
                        CancelPendingCompletedToWaitingTransition();
                    }

                    if (isDelivery)
                    {
                        var status = (order as IDeliveryOrder)!.DeliveryStatus;
                        // Skips any delivery status declared after OnWay in the DeliveryStatus
                        // enum.
                        if (status > DeliveryStatus.OnWay)
                        {
                            PluginContext.Log.Info($"OnOrderChanged: skip delivery by status. changedOrder={order.Number}, deliveryStatus={(order as IDeliveryOrder)!.DeliveryStatus}");
                            return;
                        }
                    }

                    if (externalDataToHideOrderSettings is { IsActive: true })
                    {
                        string key = externalDataToHideOrderSettings.Key;
                    
                        var externalData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);

                        bool changed = false;
                        
                        PluginContext.Log.Info(externalData ?? "extrnalData is empty");
                        // Claim logic: with no claim yet, this terminal writes its id and hides
                        // the order; a claim by this terminal hides it again. A claim by another
                        // terminal leaves the order to the normal path below.
                        if (!string.IsNullOrWhiteSpace(externalData))
                        {
                            var terminalLastSaveTime = PluginContext.Operations.TryGetOrderExternalDataByKey(order, TERMINAL_ID_SAVE_KEY);
                            if (string.IsNullOrWhiteSpace(terminalLastSaveTime))
                            {
                                PluginContext.Log.Info($"order {order.Id} start hiding");
                                
                                try
                                {
                                    // The order is reloaded before the write. A concurrent
                                    // modification is only logged, and the order is still hidden
                                    // here.
                                    order = PluginContext.Operations.GetOrderById(order.Id);
                                    PluginContext.Operations.AddOrderExternalData(TERMINAL_ID_SAVE_KEY, currentTerminal.ToString(), false, order,
                                        PluginContext.Operations.AuthenticateByPin("<PIN>"));
                                }
                                catch (EntityModifiedException ex)
                                {
                                    PluginContext.Log.Warn(ex.Message);
                                }
                                
                                changed = true;
                            }
                            else if (terminalLastSaveTime == currentTerminal.ToString())
                            {
                                PluginContext.Log.Info($"order {order.Id} start hiding");
                                changed = true;
                            }
                    

                            // Hiding sends one completed frame with no order and drops the order
                            // from paymentOrders so it does not return to payment.
                            if (changed)
                            {
                                completedScreen = true;
                                payScreen = false;
                                if (paymentOrders.Contains(order.Id))
                                {
                                    paymentOrders.Remove(order.Id);
                                }
                                currentOrder = null;
                                completedScreenOrderId = null;
                                UpdateCustomerScreenOrder("OnOrderChanged");
                                PluginContext.Log.Info($"order {order.Id} hidding completed");
                                completedScreen = false;
                                
                                return;
                            }
                        }
                    }
                    
                    // The frame sent in this block still uses the order displayed before this
                    // event, because currentOrder is reassigned only further down. A second update
                    // follows after that.
                    if (externalDataToShowPaymentScreenSettings is { IsActive: true })
                    {
                        string key = externalDataToShowPaymentScreenSettings.Key;
                        var property = PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);
                        
                        PluginContext.Log.Info(property ?? "extrnalData is empty");
                        if (string.IsNullOrWhiteSpace(property) || property != externalDataToShowPaymentScreenSettings.Value)
                        {
                            payScreen = false;
                        }
                        else
                        {
                            payScreen = true;
                            if (keepConfirmationScreenAfterBack)
                            {
                                if (!paymentOrders.Contains(order.Id))
                                {
                                    paymentOrders.Add(order.Id);
                                }
                            }
                        }

                        // With keepConfirmationScreenAfterBack on, membership in paymentOrders
                        // overrides the external-data result.
                        if (keepConfirmationScreenAfterBack)
                        {
                            payScreen = paymentOrders.Contains(order.Id);
                        }
                      
                        UpdateCustomerScreenOrder("OnOrderChanged");
                    }
                    
                    // The order is shown when it is fast food, New, Bill, or Closed with the
                    // option on. Any other status clears the display and the change sum.
                    if (order.IsFastFoodOrder || 
                        order.Status == OrderStatus.New ||
                        order.Status == OrderStatus.Bill ||
                        (showPaymentScreenOnCompletedOrder && order.Status == OrderStatus.Closed))
                    {
                        currentOrder = order;
                    }
                    else
                    {
                        currentOrder = null;
                        changeSum = default;
                    }

                        UpdateCustomerScreenOrder("OnOrderChanged", !completedScreenTransitionGuardOrderId.HasValue);
                    
                    // The completion markers are cleared after the normal update, so later Bill or
                    // Closed snapshots are not treated as echoes.
                    completedScreen = false;
                    completedScreenOrderId = null;
                }
                catch(Exception ex)
                {
                    PluginContext.Log.Error($"OrderId {order.Id}: {ex}");
                    // Ignore error.
                    // User's trying to pay for an order that has been deleted.
                }

                return;
            }
            // Reached only outside API mode, for an order that is not displayed and did not
            // trigger recovery.
            PluginContext.Log.Info($"OnOrderChanged: ignored. changedOrder={order.Number} ({order.Status}), currentOrder={currentOrder?.Number} ({currentOrder?.Status}), isApiMode={isApiMode}");
        } // lock (_screenStateSync)
        }

        /// <summary>
        /// Ignored with no order shown, and while a completed frame or transition is active, so the
        /// thank-you view is not replaced by the cart.
        /// </summary>
        private void OnChangeSumChanged(decimal newChangeSum)
        {
            if (currentOrder == null)
            {
                return;
            }

            if (completedScreenOrderId.HasValue)
            {
                PluginContext.Log.Info("OnChangeSumChanged: skip because of completedScreenOrderId " + currentOrder.Number);
                return;
            }

            if (completedScreenTransitionGuardOrderId.HasValue)
            {
                PluginContext.Log.Info("OnChangeSumChanged: skip because of completedScreenTransitionGuardOrderId " + currentOrder.Number);
                return;
            }

            changeSum = newChangeSum;
            UpdateCustomerScreenOrder("OnChangeSumChanged");
        }

        /// <summary>
        /// The new currency takes effect at the next update; no frame is sent from here.
        /// </summary>
        private void OnCurrencyChanged(ICurrencySettings newCurrencySettings)
        {
            if (newCurrencySettings == null)
            {
                throw new ArgumentNullException(nameof(newCurrencySettings));
            }

            currencySettings = newCurrencySettings;
        }

        /// <summary>
        /// The session change invalidates the cache, so this update queries the session state and
        /// refreshes the closed-till flag.
        /// </summary>
        private void OnCafeSessionChanged(EntityChangedEventArgs<ICafeSession> args)
        {
            lock (_screenStateSync)
            {
                PluginContext.Log.Info($"OnCafeSessionChanged: {args.EventType}, session number: {args.Entity?.Number}, cashRegister: {args.Entity?.CashRegister?.Name}");
                InvalidateCashSessionCache();
                UpdateCustomerScreenOrder("OnCafeSessionChanged");
            }
        }

        /// <summary>
        /// The open-session screen means no session is open; order and payment screens mean one is.
        /// Other screens leave the cache as it was.
        /// </summary>
        private void UpdateCashSessionState(IScreen screen)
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

        private void InvalidateCashSessionCache()
        {
            _cashSessionOpened = null;
        }

        /// <summary>
        /// Lazy: the host query runs only when the cache is null, that is after an invalidation or
        /// before the first check.
        /// </summary>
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
        /// Without cash registers on the host's points of sale, any open session in the cafe
        /// counts; otherwise one register with a session is enough. Errors give true, so a failed
        /// check never shows the closed-till view.
        /// </summary>
        private bool CheckOpenedCashSessionOnHostTerminal()
        {
            try
            {
                var pointsOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale();
                var cashRegisters = pointsOfSale?
                    .Where(pointOfSale => pointOfSale.CashRegister != null)
                    .Select(pointOfSale => pointOfSale.CashRegister)
                    .ToArray();

                if (cashRegisters == null || cashRegisters.Length == 0)
                {
                    return !PluginContext.Operations.IsAllCafeSessionsClosed();
                }

                return cashRegisters.Any(cashRegister =>
                    PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegister) != null);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Unable to detect cash session state: " + ex.Message);
                return true;
            }
        }

        private void UpdateClosedTillScreenState()
        {
            customerScreen.IsClosedTillScreen = !HasOpenedCashSession();
        }

        /// <summary>
        /// Rebuilds the display model, compares its JSON before and after, and broadcasts when it
        /// changed and update is true, or when ForceUpdate is set. Passing update=false builds and
        /// logs the frame without sending it.
        /// </summary>
        public void UpdateCustomerScreenOrder(string eventName, bool update = true)
        {
            if (eventName == null)
            {
                throw new ArgumentNullException(nameof(eventName));
            }

            // Every update restarts the inactivity timer, or leaves it stopped when no order is
            // shown.
            UpdateTimeout();

            var state = customerScreen.ToJson();
            
            // Track previous items for change detection BEFORE updating the customer screen
            var lastItems = customerScreen.Order?.Items?.Where(x => x.Depth == 0).Select(x => (x.Id, x.Amount, x.Name)).ToArray();
            var lastOrderId = customerScreen.Order?.Id;
            // A completed frame without the option shows no order, which is the thank-you view.
            customerScreen.Order = completedScreen && !showPaymentScreenOnCompletedOrder
                ? null
                : orderFactory.MakeOrder(currentOrder, changeSum, currencySettings, customResultSum);
            customerScreen.IsPaymentScreen = payScreen;
            customerScreen.IsCompletedScreen = completedScreen;
            UpdateClosedTillScreenState();
            customerScreen.ScreenRotation = _appSettings.ScreenRotation;
            customerScreen.LastAddedItem = null;
            // A switch to another order drops any popup still waiting for its delay.
            if (_dishAnimationTimeout != null && lastOrderId != currentOrder?.Id)
            {
                CancelPendingDishAnimation();
            }
            
            // The added item is the last top-level item whose (Id, Amount, Name) tuple did not
            // exist before, and only when the order stayed the same. Example: before
            // [(A,1,Latte)], after [(A,1,Latte),(B,1,Croissant)] gives B. An amount change from
            // (A,1) to (A,2) also counts, so A is found.
            var addedItem = lastItems != null && lastOrderId == currentOrder?.Id
                ? customerScreen.Order?.Items?.LastOrDefault(n => !lastItems.Any(i => i.Id == n.Id && i.Amount == n.Amount && i.Name == n.Name) && n.Depth == 0)
                : null;
            if (addedItem != null && addedItem.Id != Guid.Empty)
            {
                // Deleted items are skipped. Products match on name joined with the size and
                // trimmed, for example "Latte" and "L" give "Latte L" while no size gives "Latte",
                // plus a product id equal to the item's Id or ProductId.
                var productItems = currentOrder
                    ?.Items.OfType<IOrderProductItem>().Where(x => x.DeletionMethod == null) ?? new List<IOrderProductItem>();
                var product = productItems
                    .FirstOrDefault(x =>
                        string.Join(" ", x.Product.Name, x.Size?.Name).Trim() == addedItem.Name && (x.Product?.Id == addedItem.Id || x.Product?.Id == addedItem.ProductId));
                var compounds = currentOrder?.
                    Items.OfType<IOrderCompoundItem>().FirstOrDefault(x =>x.Id == addedItem.Id);
                var addedCompoundItem = product?.Product ?? compounds?.PrimaryComponent?.Product;
                // With no stored image, the popup uses the default data URI and the file name
                // "noimage.jpg".
                var imageLink =_imagesStorage.GetData(addedCompoundItem?.Number, product?.Size?.Name); 
                var image = imageLink;
                if (string.IsNullOrWhiteSpace(imageLink))
                {
                    image = "noimage.jpg";
                    imageLink = _defaultImage;
                }
                var allergens =
                    addedCompoundItem == null ? null :
                        PluginContext.Operations.GetAllergenGroupsByProductIds(new[] { addedCompoundItem.Id });
                // The amount is truncated to int, so 1.5 becomes 1; a compound item with no
                // matching product passes 0.
                var popupProduct = new PopupProduct(
                    addedCompoundItem?.Id ?? addedItem.Id,
                    addedCompoundItem,
                    imageLink,
                    image,
                    (int)(product?.Amount ?? decimal.Zero),
                    allergens,
                    product?.Size?.Name ?? compounds?.Size?.Name
                    );
                // With a delay configured the popup is queued; otherwise it rides on this
                // broadcast.
                if (_dishAnimationTimeout != null)
                {
                    ScheduleDishAnimation(popupProduct);
                }
                else
                {
                    customerScreen.LastAddedItem = popupProduct;
                }
                _recommendationService.ManageDiscounts(currentOrder?.Id, addedItem, productItems);
            }
            var currentOrderItemIds = customerScreen.Order?.Items.Where(x => x.ProductId != null).Select(x => x.ProductId!.Value).ToHashSet() ?? [];
            // Uses ProductId, then Id, then Guid.Empty when nothing was added.
            var addedProductId = addedItem?.ProductId ?? addedItem?.Id ?? default;
            
            // A null result leaves the display's recommendations unchanged.
            var recommendations = _recommendationService.ComputeScreenUpdate(
                addedItem, currentOrderItemIds, addedProductId, currentOrder, customerScreen.Recommendations);
            if (recommendations != null)
            {
                if (recommendations.ShouldClear)
                {
                    customerScreen.Recommendations = null;
                    customerScreen.ForceUpdate = true;
                }
                if (recommendations.ScreenRecommendations != null)
                {
                    customerScreen.Recommendations = recommendations.ScreenRecommendations;
                }
                if (recommendations.ForceUpdate)
                {
                    customerScreen.ForceUpdate = true;
                }
            }

            var newState = customerScreen.ToJson();
            // Logs frames that changed but were held back by update=false.
            if (newState != state && !update && !customerScreen.ForceUpdate)
            {
                var notUpdatedjs = Newtonsoft.Json.JsonConvert.SerializeObject(customerScreen, Newtonsoft.Json.Formatting.None);
                PluginContext.Log.Info($"NOT UPDATED: {eventName}: {notUpdatedjs}");
            }
            // A forced broadcast also clears the completion markers, which ends the
            // post-completion hold.
            if (((newState != state && update) || customerScreen.ForceUpdate))
            {
                if (customerScreen.ForceUpdate)
                {
                    customerScreen.ForceUpdate = false;
                    completedScreenOrderId = null;
                    completedScreenTransitionGuardOrderId = null;
                }
                var sendMessage = false;
                var skipCustomerRecs = false;
                // Cashier recommendations may open a modal; when the cashier saw one,
                // skipCustomerRecs keeps the customer-only list from being sent over it.
                if (addedItem != null)
                {
                    if (recommendations?.Recommendations != null)
                    {
                        ManageRecsForCashier(addedItem, recommendations.Recommendations, addedProductId, out skipCustomerRecs);
                    }
                }
                if (!skipCustomerRecs)
                {
                    if (recommendations?.ScreenRecommendations != null)
                    {
                        ShowOnlyClientRecs(addedItem, recommendations.ScreenRecommendations, addedProductId);
                    }
                }
                
                // Without a cashier list the frame is sent before logging, so the popup image can
                // be dropped afterwards. Otherwise it is sent after the log line, image included.
                if (recommendations?.Recommendations == null)
                {
                    customerScreenHubContext.Clients.All.CustomerScreenUpdated(customerScreen);
                    sendMessage = true;
                }
                
                if (_logPerformance)
                {
                    PluginContext.Log.Info($"{eventName}: {newState}");
                }
                // Once the screen has been sent, the image is dropped before the JSON is logged, to keep the log line small.
                if (sendMessage && customerScreen.LastAddedItem?.Image != null)
                {
                    customerScreen.LastAddedItem.Image = null;
                }
                
                var js = Newtonsoft.Json.JsonConvert.SerializeObject(customerScreen, Newtonsoft.Json.Formatting.None);
                PluginContext.Log.Info($"{eventName}: {js}");
                
                if (!sendMessage)
                {
                    customerScreenHubContext.Clients.All.CustomerScreenUpdated(customerScreen);
                }

                SettingsService.TryLogPerformance("UpdateCustomerScreenOrder");
            }
            else if (update && !customerScreen.ForceUpdate)
            {
                PluginContext.Log.Info($"NO CHANGES: {eventName}");
            }
        }

        /// <summary>
        /// The list is rebuilt from storage for the current order, so the recommendations argument
        /// is only checked for null. A broadcast happens only when the id sequence changes.
        /// </summary>
        private void ShowOnlyClientRecs(OrderItem? addedItem, ActiveRecommendation[]? recommendations, Guid addedProductId)
        {
            if (recommendations == null)
            {
                return;
            }

            // Keeps entries that are not applied and not dismissed. Gratitude entries stay unless
            // ShowOnCustomerScreen is false, and only the first entry per RecommendationId is
            // kept.
            var r = _activeRecommendationStorage.GetData(currentOrder.Id).Where(x => x.AppliedAt is null && !x.Dismissed && (!x.IsGratitude || x.ActiveRecommendation.ShowOnCustomerScreen != false))
                .GroupBy(x => x.RecommendationId).Select(x =>  x.First()).Select(x => x.ActiveRecommendation);
            r = r?.Where(x => !x.Products.Any(p => p.InStopList)).ToList();
            if (r?.Any() != true)
            {
                return;
            }
            
            var appliedData = _activeRecommendationStorage
                .GetData(currentOrder.Id)
                .Where(x => x.AppliedAt is not null);

            // Drops recommendations that contain any product already recorded as applied for this
            // order.
            var appliedRecomendations = r.Where(x => !appliedData.Any(d => x.Products.Any(p => p.Id == d.RecProductId)));

            var availableRecommendations = appliedRecomendations;
            if (_logPerformance)
            {
                PluginContext.Log.Info($"Added {addedItem?.Name} triggerId {addedItem?.ProductId} recommendation to show: ");
                foreach (var recommendation in availableRecommendations)
                {
                    PluginContext.Log.Info($"{recommendation.Slogan} {recommendation.Title} {string.Join(",",recommendation.Products.Select(p => p.Name))}");
                }
            }

            var availableProducts = new List<ActiveRecommendation>();
               
            // A recommendation is added once when any of its products is not in the stop list.
            foreach(var recommendation in availableRecommendations)
            {
                foreach (var product in recommendation.Products)
                {
                    if (!product.InStopList)
                    {
                        availableProducts.Add(recommendation);
                        break;
                    }
                }
            }

            var recs = availableProducts.ToArray();
            // The comparison follows order, so [r1, r2] against [r2, r1] counts as a change and is
            // sent again.
            if (customerScreen.Recommendations == null || !customerScreen.Recommendations.Select(x => x.Id).SequenceEqual(recs.Select(x => x.Id)))
            {
                customerScreen.Recommendations = recs;
                customerScreen.ForceUpdate = true;
                customerScreenHubContext.Clients.All.CustomerScreenUpdated(customerScreen);
            }
        }

        /// <summary>
        /// The service narrows the list for the cashier. When nothing remains, skipCustomerRecs
        /// stays false and the customer list is shown instead.
        /// </summary>
        private void ManageRecsForCashier(OrderItem addedItem, List<ActiveRecommendation>? recommendations,
            Guid addedProductId, out bool skipCustomerRecs)
        {
            skipCustomerRecs = false;
            var orderId = currentOrder?.Id;
            var availableRecommendations = _recommendationService.FilterRecommendationsForCashier(
                recommendations, addedProductId, orderId);

            if (availableRecommendations?.Any() != true)
            {
                return;
            }
            
            if (_logPerformance)
            {
                PluginContext.Log.Info($"Added {addedItem.Name} triggerId {addedItem.ProductId} recommendation to show: ");
                foreach (var recommendation in availableRecommendations)
                {
                    PluginContext.Log.Info($"{recommendation.Slogan} {recommendation.Title} {string.Join(",",recommendation.Products.Select(p => p.Name))}");
                }
            }
            
            ShowRecommendationsForAddedItem(addedItem, availableRecommendations, out skipCustomerRecs);
        }

        /// <summary>
        /// Shows a modal window per recommended product while the order is open for editing.
        /// Accepting adds one unit to the first guest and ends the loop; dismissing records it and
        /// moves on. skipCustomerRecs is true once any window was shown.
        /// </summary>
        public void ShowRecommendationsForAddedItem(OrderItem addedItem, List<ActiveRecommendation>? recommendations, out bool skipCustomerRecs)
        {
                    skipCustomerRecs = false;
                    if (addedItem is null)
                        return;
                    // Nothing is shown unless at least one recommendation has ShowOnTerminal set
                    // to true; a null list also returns here.
                    if (recommendations?.All(x => x.ShowOnTerminal != true) ?? true)
                    {
                        return;
                    }
                    var orderId = currentOrder?.Id;
                    // The inactivity timer is stopped while windows are open, so the display
                    // cannot go idle during the cashier's choice.
                    if ((timeout?.Enabled ?? false))
                    {
                        timeout!.Stop();
                    }
                    var localSkipCustomerRecs = false;
                    var editCallbackRan = false;
                    var shapshot = customerScreen.Recommendations ?? [];
                    PluginContext.Operations.TryEditCurrentOrder(tuple =>
                    { 
                        editCallbackRan = true;
                        // The windows are WPF and must be created on the UI thread, so the loop
                        // runs through the application dispatcher.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            try 
                            {
                        foreach (var recommendation in recommendations)
                        {
                            foreach (var recommendedProduct in recommendation.Products)
                            {
                                
                                var product = PluginContext.Operations.TryGetProductById(recommendedProduct.Id);
                                if (product == null)
                                    continue;
                                var triggerProduct = PluginContext.Operations.GetProductById(recommendation.TriggerIds.FirstOrDefault());
                                PluginContext.Log.Info($"Recommendation '{recommendation.Title}' details: trigger product '{triggerProduct?.Name}', recommended product '{product?.Name}'");
                                var fileUrl = GetRecommendationPopupImage(recommendation.FileUrl);
                                var triggerInfo = new TriggerInfo(); 
                                triggerInfo.Id = recommendation.Id;
                                triggerInfo.Name = recommendation.Title;
                                triggerInfo.ProductName = addedItem.Name;
                                triggerInfo.Slogan = recommendation.Slogan;
                                triggerInfo.ImageUrl = fileUrl;

                                var recInfo = new RecommendationInfo
                                {
                                    Id = recommendation.Id,
                                    Title = recommendation.Title,
                                    Slogan = recommendation.Slogan,
                                    FileUrl = fileUrl,
                                    DiscountValue = recommendation.DiscountValue,
                                    DiscountType = recommendation.DiscountType,
                                    ProductId = product.Id,
                                    ProductName = product.Name,
                                    ProductPrice = product.Price,
                                    InStopList = recommendedProduct.InStopList,
                                };
                                var w = new RecommendationWindow(triggerInfo, recInfo, tuple.Item3);
                                ConfigureRecommendationWindowPosition(w);
                                if (recInfo.InStopList)
                                {
                                    customerScreen.Recommendations = null;
                                }
                                else
                                {
                                    // The recommendation being shown is moved to the end of the
                                    // display list. Example: snapshot [a, b, c] while showing b
                                    // gives [a, c] plus the current entries matching b, that is
                                    // [a, c, b]. Stop-listed entries are then removed.
                                    customerScreen.Recommendations = shapshot
                                        .Where(x => x.Slogan != recInfo.Slogan && x.Id != recInfo.Id)
                                        .Concat((customerScreen.Recommendations ?? []).Where(x => x.Slogan == recInfo.Slogan || x.Id == recInfo.Id))
                                        .ToArray();
                                    customerScreen.Recommendations = customerScreen.Recommendations
                                        ?.Where(x => !x.Products.Any(p => p.InStopList)).ToArray();
                                }
                                customerScreen.ForceUpdate = true;
                                customerScreenHubContext.Clients.All.CustomerScreenUpdated(customerScreen);
                                // ShowDialog blocks until the cashier answers, and true means the
                                // product is accepted.
                                if (w.ShowDialog() == true)
                                {
                                    var guest = tuple.Item1.Guests.First();
                                    var product2 = tuple.Item2.GetProductById(recommendedProduct.Id);
                                    tuple.Item2.AddOrderProductItem(decimal.One, product2,
                                        PluginContext.Operations.GetOrderById(tuple.Item1.Id), guest,
                                        credentials: tuple.Item2.GetDefaultCredentials());
                                    tuple.Item2.AddNotificationMessage(
                                        LocalizedStrings.Format(LocalizedStrings.NotificationProductAddedTemplate, product2.Name), LocalizedStrings.PluginDisplayName);
                                    customerScreen.Recommendations = null;
                                    customerScreen.ForceUpdate = true;
                                    customerScreenHubContext.Clients.All.CustomerScreenUpdated(customerScreen);
                                    localSkipCustomerRecs = true;
                                    // Returns from the dispatcher lambda and ends both loops, so
                                    // no other recommendation is offered after an acceptance.
                                    return;
                                }
                                localSkipCustomerRecs = true;
                                // A dismissed recommendation leaves the snapshot and the display
                                // list, so later windows in this loop do not bring it back.
                                shapshot = shapshot.Where(x => x.Slogan != recInfo.Slogan && x.Id != recInfo.Id).ToArray();
                                customerScreen.Recommendations =  shapshot;
                                if (orderId != null)
                                {
                                    _recommendationService.RecordDismissed(orderId.Value, recommendation.Id, recommendedProduct.Id);
                                }
                            }
                        }
                            }
                            finally 
                            {
                                UpdateTimeout();
                            }
                        });
                    });
                    // Without an order to edit the callback does not run, so the timer is started
                    // again here.
                    if (!editCallbackRan)
                    {
                        UpdateTimeout();
                    }
                    skipCustomerRecs = localSkipCustomerRecs;
        }

        /// <summary>
        /// Falls back to the default image when the file is not cached or cannot be read.
        /// </summary>
        private string GetRecommendationPopupImage(string imageUrl)
        {
            var cachedImage = TryGetCachedImageAsDataUri(imageUrl);
            if (string.IsNullOrWhiteSpace(cachedImage))
            {
                return _defaultImage;
            }

            return cachedImage;
        }

        /// <summary>
        /// Turns the URL's decoded path into a file name, then looks in the data storage directory
        /// and its images subfolder. The MIME type comes from the extension, for example ".PNG"
        /// becomes image/png, and anything unlisted, including ".jpeg", stays image/jpeg. A
        /// relative URL makes the Uri constructor throw, which the catch turns into null.
        /// </summary>
        private string TryGetCachedImageAsDataUri(string imageUrl)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return null;
            }

            try
            {
                var uri = new Uri(imageUrl);
                var fileName = Helpers.ResourceHelper.FormatResourceName(WebUtility.UrlDecode(uri.AbsolutePath));

                var cachedFilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), fileName);
                if (!File.Exists(cachedFilePath))
                {
                    cachedFilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath() + @"/images", fileName);
                    if (!File.Exists(cachedFilePath))
                    {
                        return null;
                    }
                }

                var bytes = File.ReadAllBytes(cachedFilePath);
                var extension = Path.GetExtension(cachedFilePath)?.ToLowerInvariant();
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

                return $"data:{mimeType};base64,{Convert.ToBase64String(bytes)}";
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"Failed to get cached image '{imageUrl}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Restarts the timer from zero on each call, and leaves it stopped when no order is shown.
        /// </summary>
        private void UpdateTimeout()
        {
            if (timeout.Enabled)
            {
                timeout.Stop();
            }
            if (currentOrder == null)
            {
                return;
            }
            timeout.Start();
        }

        private string GetFileId(Guid[] recommendedProductIds)
        {
            foreach (var recommendedProductId in recommendedProductIds)
            {
                var p = PluginContext.Operations.TryGetProductById(recommendedProductId);
                // это номер в BRARATRO, но нам хтотся отправлять название файла с конфиг-сервака (равен Id и Code)
                var ft = _imagesStorage.GetData(p?.Number);
                if (!string.IsNullOrWhiteSpace(ft))
                {
                    return ft;
                }
            }

            return _defaultImage;
        }

        /// <summary>
        /// Centers the popup over the visible front window; with no such window, the popup uses its
        /// own start position.
        /// </summary>
        private void ConfigureRecommendationWindowPosition(Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }

            var frontWindow = GetFrontWindow();
            if (frontWindow == null || ReferenceEquals(frontWindow, window))
            {
                return;
            }

            window.Owner = frontWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Order of preference: an active visible window, then any visible window that is not
        /// minimized, then the main window.
        /// </summary>
        private Window? GetFrontWindow()
        {
            if (Application.Current == null)
            {
                return null;
            }

            return Application.Current.Windows
                       .OfType<Window>()
                       .FirstOrDefault(x => x.IsActive && x.IsVisible)
                   ?? Application.Current.Windows
                       .OfType<Window>()
                       .FirstOrDefault(x => x.IsVisible && x.WindowState != WindowState.Minimized)
                   ?? Application.Current.MainWindow;
        }

        /// <summary>
        /// Этим методом заменяем Id тех продуктов, которые были удалены во время активной скидки (мы их сохранили в БД) на Id тех, которые заместили главное блюдо (при подтверждении рекомендации).
        ///<br/>Пример: заказ состоил из удаленного продукта "тирамиссу" и текущего актуального "латте". Мы вывели рекомендацию, которая заменяет initial product "тирамиссу" на "круасан". После выбора клиента рекомендации, вместо заказанного "тирамиссу" будет добавлен "круасан". В дальнешйем продукта '"тирамиссу" нет в заказе, а есть "латте" и "круасан". Если "латте" заменили обратно на "тирамиссу" - будет запись в БД об удаленном продукте '"тирамиссу". поэтому мы записываем id актуальных продуктов вместо удаленных.
        /// </summary>
        private void FixAppliedRecordsByDeletedItems(Guid orderId, Guid removedItemId)
        {
            _recommendationService.FixAppliedRecordsByDeletedItems(orderId, removedItemId);
            
        }

        /// <summary>
        /// Subscriptions are ended first so no new event schedules work, then every timer is
        /// stopped and the pending popup dropped.
        /// </summary>
        public void Dispose()
        {   
            disposableObjects.Dispose();
            if (timeout?.Enabled ?? false)
            {
                timeout.Stop();
            }
            CancelPendingCompletedToWaitingTransition();
            CancelPendingDishAnimation();
        }

        /// <summary>
        /// Restarting the timer debounces the popup. With a 2 s delay and items added at 0 s and
        /// 1.5 s, only the second popup is sent, at 3.5 s.
        /// </summary>
        private void ScheduleDishAnimation(PopupProduct product)
        {
            _pendingDishAnimation = product;
            if (_dishAnimationTimeout?.Enabled ?? false)
            {
                _dishAnimationTimeout.Stop();
            }
            _dishAnimationTimeout?.Start();
            PluginContext.Log.Info($"DishAnimationDelay: scheduled animation for {product.Product?.Name}, delay: {_appSettings.DishAnimationDelay}s");
        }

        private void CancelPendingDishAnimation()
        {
            if (_dishAnimationTimeout?.Enabled ?? false)
            {
                _dishAnimationTimeout.Stop();
            }
            _pendingDishAnimation = null;
        }

        /// <summary>
        /// Takes and clears the pending popup first, so a second firing sends nothing.
        /// </summary>
        private void SendPendingDishAnimation()
        {
            var product = _pendingDishAnimation;
            _pendingDishAnimation = null;
            if (product == null)
            {
                return;
            }
            
            customerScreen.LastAddedItem = product;
            customerScreenHubContext.Clients.All.CustomerScreenUpdated(customerScreen);
            PluginContext.Log.Info($"DishAnimationDelay: sent animation for {product.Product?.Name}");
            // After the send, the image is cleared before logging and LastAddedItem is reset, so
            // later broadcasts do not replay the popup.
            if (customerScreen.LastAddedItem?.Image != null)
            {
                customerScreen.LastAddedItem.Image = null;
            }
            var js = Newtonsoft.Json.JsonConvert.SerializeObject(customerScreen, Newtonsoft.Json.Formatting.None);
            PluginContext.Log.Info($"DishAnimationDelay: {js}");
            customerScreen.LastAddedItem = null;
        }
    }
}
