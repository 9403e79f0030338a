/*
 * Defines the plugin's settings as they are stored in appsettings.json, with the defaults a new
 * file is written with. Properties marked JsonIgnore are neither written to nor read from the
 * file, so they keep their type defaults unless code sets them. The two small classes at the end
 * each hold an on/off switch with a key, and one also holds a value, for the external-data
 * options.
 */
using Newtonsoft.Json;
using System;

namespace Brarovo.Front.Api.DigitalSignage.Settings
{
    public class AppSettings
    {
        [JsonIgnore] public const string UI_mode = "UI_mode";
        [JsonIgnore] public const string API_mode = "API_mode";

        /// <summary>
        /// Newtonsoft builds a fresh instance before filling it from JSON, so these values remain
        /// for any property the file omits. TimeSpan values are written as strings, for example
        /// "00:45:00" for UpdateFrequencyInSeconds.
        /// </summary>
        public AppSettings()
        {
            // ButtonService replaces the asterisk with localhost when launching the customer
            // screen, giving a local address on port 9150.
            ServiceAddress = "http://*:9150";
            ShowCustomerScreenWindow = true;
            AllowSingleDisplayForCustomerScreen = false;
            DefaultCallTimeout = TimeSpan.FromSeconds(30);
            UpdateFrequencyInSeconds = TimeSpan.FromMinutes(45);
            UpdateImagesFrequencyInSeconds = TimeSpan.FromMinutes(120);
            // Meant to hold one of the two constants declared above.
            TerminalMode = UI_mode;
            LogPerformance = false;
            InactivityChangeScreenTimeout = TimeSpan.FromMinutes(2);
            UseExternalDataToHideOrder = new ExternalDataToHideOrderSettings { IsActive = false, Key = "" };
            UseExternalDataToShowPaymentScreen = new ExternalDataToShowPaymentScreen { IsActive = false, Key = "", Value = "" };
            KeepConfirmationScreenAfterBack = false;
            ShowPaymentScreenOnCompletedOrder = false;
            ShowServices = true;
            ScreenRotation = 0;
            DishAnimationDelay = 1;
            RecommendationDiscountName = "Referral discount";
            CsImagesBaseUrl = "https://csimages.braratro.services";
        }

        public string ServiceAddress { get; set; }

        public bool ShowCustomerScreenWindow { get; set; }

        /// <summary>
        /// TRUE - разрешить экран покупателя на одном дисплее с окном кассира
        /// FALSE - требовать два отдельных дисплея для экрана покупателя
        /// </summary>
        public bool AllowSingleDisplayForCustomerScreen { get; set; }

        /// <summary>
        /// Has no default, so it is null unless the file sets it.
        /// </summary>
        public int? DisplayNumber { get; set; }

        public TimeSpan DefaultCallTimeout { get; set; }

        /// <summary>
        /// Период обращения к серверу за обновлением информации о блюдах
        /// </summary>
        public TimeSpan UpdateFrequencyInSeconds { get; set; }

        public TimeSpan UpdateImagesFrequencyInSeconds { get; set; }

        public string TerminalMode { get; set; }

        [JsonIgnore]
        public int DefaultRetryCount { get; set; }

        [JsonIgnore]
        public string TransportServerUri { get; set; }

        public bool LogPerformance { get; set; }

        public TimeSpan InactivityChangeScreenTimeout { get; set; }

        [JsonIgnore]
        public Guid? TerminalGroupId { get; set; }

        [JsonIgnore]
        public Guid? TerminalId { get; set; }

        [JsonIgnore]
        public string TerminalName { get; set; }

        [JsonIgnore]
        public string ServerFingerPrints { get; set; }

        public ExternalDataToHideOrderSettings UseExternalDataToHideOrder { get; set; }

        public ExternalDataToShowPaymentScreen UseExternalDataToShowPaymentScreen { get; set; }

        /// <summary>
        /// Initialized inline rather than in the constructor, so it is an empty array, not null,
        /// when the file omits it.
        /// </summary>
        public string[] TerminalNames { get; set; } = new string[] { };

        public bool KeepConfirmationScreenAfterBack { get; set; }

        public bool ShowPaymentScreenOnCompletedOrder { get; set; }

        public bool ShowServices { get; set; }

        /// <summary>
        /// ButtonService's rotate action steps this through 0, 1, 2, 3 and back to 0, one step per
        /// press.
        /// </summary>
        public int ScreenRotation { get; set; }

        public int DishAnimationDelay { get; set; }

        public string RecommendationDiscountName { get; set; }

        /// <summary>
        /// Not set in the constructor, so it is false unless the file sets it.
        /// </summary>
        public bool UseAdaptiveNameForKitchen { get; set; }

        /// <summary>
        /// Адрес сервиса изображений, куда загружаются скриншоты экрана
        /// </summary>
        public string CsImagesBaseUrl { get; set; }
    }

    public class ExternalDataToHideOrderSettings
    {
        public bool IsActive { get; set; }
        public string Key { get; set; }
    }

    public class ExternalDataToShowPaymentScreen
    {
        public bool IsActive { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
