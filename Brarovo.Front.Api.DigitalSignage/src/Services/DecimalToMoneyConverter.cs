/*
 * Formats a sum for the customer screen: two decimals when there are kopecks, none otherwise, and
 * the currency's short name after it when asked for.
 */
using System.Globalization;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class DecimalToMoneyConverter
    {
        public string Convert(decimal value, ICurrencySettings currencySettings, bool withCurrency)
        {
            var text = value.ToString(value % 1 == 0 ? "#,0" : "#,0.00", CultureInfo.CurrentCulture);
            return withCurrency && !string.IsNullOrEmpty(currencySettings?.ShortName)
                ? text + " " + currencySettings.ShortName
                : text;
        }
    }
}
