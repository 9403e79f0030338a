/*
 * Shows a single product recommendation as a dialog. A private view model, built once in the
 * constructor and set as DataContext, turns the trigger and recommendation data into display
 * strings, prices, visibility flags and a decoded image. Once the native window exists, its size
 * is scaled to the working area of the monitor it is on. The two buttons set DialogResult and
 * close, so ShowDialog returns true for save and false for cancel.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Brarovo.Front.Api.DigitalSignage.Models.Recommendation;
using Brarovo.Front.Api.DigitalSignage.Properties;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.DigitalSignage.Windows
{
    public partial class RecommendationWindow : Window, IComponentConnector
    {
        /// <summary>
        /// Design size of the window in device-independent units; it is shrunk to fit but never
        /// enlarged.
        /// </summary>
        private const double BaseWindowWidth = 560;
        private const double BaseWindowHeight = 760;
        /// <summary>
        /// Fraction of the working area the window may take in each direction.
        /// </summary>
        private const double ScreenUsageFactor = 0.82;

        public RecommendationWindow(TriggerInfo triggerInfo, RecommendationInfo recInfo, IViewManager vm)
        {
            this.triggerInfo = triggerInfo;
            this.recInfo = recInfo;
            this.vm = vm;
            InitializeComponent();
            // Sizing waits for SourceInitialized because, before that event, the window handle
            // used to find the monitor is zero.
            SourceInitialized += RecommendationWindow_SourceInitialized;
            DataContext = new RecommendationWindowViewModel(triggerInfo, recInfo);
        }

        public void Focus(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void RecommendationWindow_SourceInitialized(object sender, EventArgs e)
        {
            ApplyScreenSize();
        }

        private void ApplyScreenSize()
        {
            var workingArea = GetTargetScreenWorkingArea();
            // The smaller ratio is taken so the aspect ratio is kept. For a 1366×728 area,
            // 1366×0.82/560 ≈ 2.00 and 728×0.82/760 ≈ 0.785, so the window becomes 440×597. A
            // 1920×1040 area gives about 1.12, which is capped to 1, leaving 560×760.
            var widthScale = workingArea.Width * ScreenUsageFactor / BaseWindowWidth;
            var heightScale = workingArea.Height * ScreenUsageFactor / BaseWindowHeight;
            var scale = Math.Min(widthScale, heightScale);

            // A zero or invalid working area would give 0, NaN or infinity, so the base size is
            // used instead.
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0)
            {
                scale = 1;
            }

            scale = Math.Min(scale, 1);
            Width = Math.Round(BaseWindowWidth * scale, MidpointRounding.AwayFromZero);
            Height = Math.Round(BaseWindowHeight * scale, MidpointRounding.AwayFromZero);
            // Stops the window from growing past the working area, including when the fallback
            // scale of 1 exceeds a small screen.
            MaxWidth = workingArea.Width;
            MaxHeight = workingArea.Height;
        }

        private Rect GetTargetScreenWorkingArea()
        {
            try
            {
                // The owner's monitor is preferred, so the dialog sizes to the screen its parent
                // window is on.
                var windowToUse = Owner ?? this;
                var handle = new WindowInteropHelper(windowToUse).Handle;
                if (handle != IntPtr.Zero)
                {
                    // Screen.FromHandle picks the monitor holding most of the window; its
                    // WorkingArea excludes the taskbar and is given in physical pixels.
                    var screen = System.Windows.Forms.Screen.FromHandle(handle);
                    var workingArea = screen.WorkingArea;
                    var source = PresentationSource.FromVisual(windowToUse);
                    if (source != null && source.CompositionTarget != null)
                    {
                        // TransformFromDevice converts pixels to WPF units; at 150% scaling, a
                        // 1920×1040 pixel area becomes 1280×693.33.
                        var fromDevice = source.CompositionTarget.TransformFromDevice;
                        var topLeft = fromDevice.Transform(new Point(workingArea.Left, workingArea.Top));
                        var bottomRight = fromDevice.Transform(new Point(workingArea.Right, workingArea.Bottom));
                        return new Rect(topLeft, bottomRight);
                    }
                    // Without a composition target, the pixel values are used unconverted.
                    return new Rect(workingArea.Left, workingArea.Top, workingArea.Width, workingArea.Height);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Failed to resolve recommendation screen bounds: " + ex.Message);
            }

            // If the handle does not exist yet or the lookup throws, the primary screen's work
            // area from SystemParameters is used.
            return new Rect(SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Top, SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        }

        private void ButtonBase_Save(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult needs the window to have been opened with ShowDialog; the value
            // becomes that call's return.
            DialogResult = true;
            Close();
        }

        private void ButtonBase_Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Card_OnGotFocus(object sender, RoutedEventArgs e)
        {
        }

        public void HandleInput(Action action)
        {
            // A null action is ignored.
            if (action != null)
            {
                action();
            }
        }

        private readonly TriggerInfo triggerInfo;

        private readonly RecommendationInfo recInfo;

        private readonly IViewManager vm;

        private sealed class RecommendationWindowViewModel
        {
            public RecommendationWindowViewModel(TriggerInfo triggerInfo, RecommendationInfo recommendationInfo)
            {
                // With no recommendation, the price is 0 and no discount is shown.
                var basePrice = recommendationInfo != null ? recommendationInfo.ProductPrice : 0m;
                // Only a positive discount value counts; zero or a negative value hides the old
                // price and the discount badge.
                var hasDiscount = recommendationInfo != null && recommendationInfo.DiscountValue > 0m;
                var isPercentDiscount = recommendationInfo != null && recommendationInfo.DiscountType == DiscountType.Percent;
                var currentPrice = basePrice;

                if (hasDiscount)
                {
                    // For example, a price of 200 with 15 percent off gives 200 − 30 = 170, while
                    // a fixed 250 off 200 gives −50, which is clamped to 0 below.
                    currentPrice = isPercentDiscount
                        ? basePrice - basePrice * recommendationInfo.DiscountValue / 100m
                        : basePrice - recommendationInfo.DiscountValue;

                    if (currentPrice < 0)
                    {
                        currentPrice = 0;
                    }
                }

                OfferTitle = !string.IsNullOrWhiteSpace(recommendationInfo?.Title)
                    ? recommendationInfo.Title
                    : LocalizedStrings.RecommendationDefaultOfferTitle;
                OfferText = recommendationInfo?.Slogan ?? string.Empty;
                // The trigger name is wrapped in guillemets, or left empty when it is missing.
                TriggerProductName = !string.IsNullOrWhiteSpace(triggerInfo?.ProductName)
                    ? "«" + triggerInfo.ProductName + "»"
                    : string.Empty;
                WindowTitle = LocalizedStrings.RecommendationWindowTitle;
                RecommendationHintPrefix = LocalizedStrings.RecommendationHintPrefix;
                RecommendationOfferNameCaption = LocalizedStrings.RecommendationOfferNameCaption;
                RecommendationSloganCaption = LocalizedStrings.RecommendationSloganCaption;
                RecommendationStopListWarning = LocalizedStrings.RecommendationStopListWarning;
                RecommendationOfferToCustomerCaption = LocalizedStrings.RecommendationOfferToCustomerCaption;
                RecommendationCancelButton = LocalizedStrings.RecommendationCancelButton;
                RecommendationAddButton = LocalizedStrings.RecommendationAddButton;
                ProductName = recommendationInfo?.ProductName ?? string.Empty;
                CurrentPrice = FormatPrice(currentPrice);
                OldPrice = hasDiscount ? FormatPrice(basePrice) : string.Empty;
                // Yields text such as -15% or -50 followed by the currency symbol; the 0.## format
                // drops trailing zeros, so 10.50 prints as 10.5.
                Discount = hasDiscount
                    ? isPercentDiscount
                        ? "-" + recommendationInfo.DiscountValue.ToString("0.##", CultureInfo.CurrentCulture) + "%"
                        : "-" + recommendationInfo.DiscountValue.ToString("0.##", CultureInfo.CurrentCulture) + " " + GetCurrencySymbol()
                    : string.Empty;
                OldPriceVisibility = hasDiscount ? Visibility.Visible : Visibility.Collapsed;
                DiscountVisibility = hasDiscount ? Visibility.Visible : Visibility.Collapsed;
                // The recommendation's own image wins, and the trigger's ImageUrl is used only
                // when that image is blank; either value must be Base64 to decode.
                var imageSource = !string.IsNullOrWhiteSpace(recommendationInfo?.ProductImage)
                    ? recommendationInfo.ProductImage
                    : triggerInfo?.ImageUrl;
                ProductImage = CreateImageSource(imageSource);
                InStopList = recommendationInfo?.InStopList ?? false;
                StopListVisibility = InStopList ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// Get-only values fixed in the constructor with no change notification, so the display
            /// does not update after the window opens.
            /// </summary>
            public string OfferTitle { get; }
            public string OfferText { get; }
            public string TriggerProductName { get; }
            public string WindowTitle { get; }
            public string RecommendationHintPrefix { get; }
            public string RecommendationOfferNameCaption { get; }
            public string RecommendationSloganCaption { get; }
            public string RecommendationStopListWarning { get; }
            public string RecommendationOfferToCustomerCaption { get; }
            public string RecommendationCancelButton { get; }
            public string RecommendationAddButton { get; }
            public string ProductName { get; }
            public string CurrentPrice { get; }
            public string OldPrice { get; }
            public string Discount { get; }
            public Visibility OldPriceVisibility { get; }
            public Visibility DiscountVisibility { get; }
            public System.Windows.Media.ImageSource ProductImage { get; }
            public bool InStopList { get; }
            public Visibility StopListVisibility { get; }

            private static string FormatPrice(decimal value)
            {
                return value.ToString("0.##", CultureInfo.CurrentCulture) + " " + GetCurrencySymbol();
            }

            private static string GetCurrencySymbol()
            {
                var ci = CultureInfo.CurrentCulture ?? CultureInfo.InvariantCulture;
                var symbol = ci.NumberFormat.CurrencySymbol;
                // Falls back to the ruble sign when the culture defines no currency symbol.
                return string.IsNullOrWhiteSpace(symbol) ? "₽" : symbol;
            }

            private static System.Windows.Media.ImageSource CreateImageSource(string imageValue)
            {
                if (string.IsNullOrWhiteSpace(imageValue))
                {
                    return null;
                }

                try
                {
                    var normalized = imageValue;
                    var commaIndex = imageValue.IndexOf(',');
                    // Strips a data URI header such as data:image/png;base64, leaving only the
                    // Base64 payload.
                    if (imageValue.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && commaIndex >= 0)
                    {
                        normalized = imageValue.Substring(commaIndex + 1);
                    }

                    // Text that is not valid Base64 throws here and ends in the catch, so the
                    // method logs a warning and returns null instead of failing the window.
                    var bytes = Convert.FromBase64String(normalized);
                    using (var stream = new MemoryStream(bytes))
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad decodes the whole stream during EndInit, so the bitmap stays
                        // usable after the stream is disposed.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        // Freezing makes the bitmap read-only and usable from threads other than
                        // the one that created it.
                        bitmap.Freeze();
                        return bitmap;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("Failed to decode recommendation image: " + ex.Message);
                    return null;
                }
            }
        }
    }
}
