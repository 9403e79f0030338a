/*
 * Exposes the plugin's user-facing texts from an embedded resource table by key. Each property
 * passes its own name to Get, so a property name and its resource key must stay identical, or the
 * raw key is shown. Values are looked up on every access with the current UI culture, and template
 * texts are filled in through Format.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Brarovo.Front.Api.DigitalSignage.Properties
{
	internal static class LocalizedStrings
	{
		/// <summary>
		/// The base name must match the full name of the embedded resource compiled into this
		/// assembly.
		/// </summary>
		private static readonly ResourceManager ResourceManager = new ResourceManager(
			"Brarovo.Front.Api.DigitalSignage.Properties.Resources",
			Assembly.GetExecutingAssembly());

		/// <summary>
		/// Read on each access rather than cached, so a change of CurrentUICulture takes effect at
		/// the next read.
		/// </summary>
		internal static string PluginMenuCustomerScreen => Get(nameof(PluginMenuCustomerScreen));

		internal static string PluginDisplayName => Get(nameof(PluginDisplayName));
		internal static string ActionGetSettings => Get(nameof(ActionGetSettings));
		internal static string ActionGetImages => Get(nameof(ActionGetImages));
		internal static string ActionRotate90Degrees => Get(nameof(ActionRotate90Degrees));
		internal static string ActionRestart => Get(nameof(ActionRestart));
		internal static string ActionClose => Get(nameof(ActionClose));
		internal static string ActionStart => Get(nameof(ActionStart));

		internal static string ErrorSettingsUnavailable => Get(nameof(ErrorSettingsUnavailable));
		internal static string ErrorSettingsFailed => Get(nameof(ErrorSettingsFailed));
		internal static string NotificationSettingsSuccess => Get(nameof(NotificationSettingsSuccess));
		internal static string WarningSettingsActual => Get(nameof(WarningSettingsActual));
		internal static string WarningUpdateBusy => Get(nameof(WarningUpdateBusy));

		internal static string CustomerScreenLicenseMissingNotification =>
			Get(nameof(CustomerScreenLicenseMissingNotification));

		internal static string ErrorCustomerScreenGeneric => Get(nameof(ErrorCustomerScreenGeneric));
		internal static string NotificationProductAddedTemplate => Get(nameof(NotificationProductAddedTemplate));
		internal static string RecommendationWindowTitle => Get(nameof(RecommendationWindowTitle));
		internal static string RecommendationHintPrefix => Get(nameof(RecommendationHintPrefix));
		internal static string RecommendationOfferNameCaption => Get(nameof(RecommendationOfferNameCaption));
		internal static string RecommendationSloganCaption => Get(nameof(RecommendationSloganCaption));
		internal static string RecommendationStopListWarning => Get(nameof(RecommendationStopListWarning));
		internal static string RecommendationOfferToCustomerCaption => Get(nameof(RecommendationOfferToCustomerCaption));
		internal static string RecommendationCancelButton => Get(nameof(RecommendationCancelButton));
		internal static string RecommendationAddButton => Get(nameof(RecommendationAddButton));
		internal static string RecommendationDefaultOfferTitle => Get(nameof(RecommendationDefaultOfferTitle));
		internal static string ModifierWithoutDressing => Get(nameof(ModifierWithoutDressing));

		internal static string ModifierPrefixWithout => Get(nameof(ModifierPrefixWithout));
		internal static string ModifierPrefixRemoveManyTemplate => Get(nameof(ModifierPrefixRemoveManyTemplate));
		internal static string ModifierPrefixRemoveOne => Get(nameof(ModifierPrefixRemoveOne));
		internal static string ModifierPrefixExtraManyTemplate => Get(nameof(ModifierPrefixExtraManyTemplate));
		internal static string ModifierPrefixExtraOne => Get(nameof(ModifierPrefixExtraOne));
		internal static string ModifierPrefixAddManyTemplate => Get(nameof(ModifierPrefixAddManyTemplate));
		internal static string ModifierPrefixAddOne => Get(nameof(ModifierPrefixAddOne));
		internal static string ModifierPrefixOnly => Get(nameof(ModifierPrefixOnly));

		internal static string ModifierWithoutDuplicateMarker => Get(nameof(ModifierWithoutDuplicateMarker));
		internal static string ModifierWithoutReplacement => Get(nameof(ModifierWithoutReplacement));
		internal static string ProductNutritionTemplate => Get(nameof(ProductNutritionTemplate));

		/// <summary>
		/// Falls back to the key itself when the resource value is missing or only whitespace, so a
		/// missing ActionClose entry shows the text ActionClose instead of an empty label.
		/// </summary>
		private static string Get(string key)
		{
			var value = ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
			return string.IsNullOrWhiteSpace(value) ? key : value;
		}

		/// <summary>
		/// Formats with CurrentCulture, which governs numbers and dates, while Get chooses the
		/// language by CurrentUICulture. If Get fell back to a key, that key has no placeholders
		/// and string.Format returns it unchanged, ignoring the arguments; a placeholder index
		/// beyond the supplied arguments throws FormatException.
		/// </summary>
		internal static string Format(string template, params object[] args)
		{
			return string.Format(CultureInfo.CurrentCulture, template, args);
		}
	}
}
