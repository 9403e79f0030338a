/*
 * Pairs a sale type with its value, both strings, for before-total sums.
 */
namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class ItemsValueBeforeTotalSaleType
    {
        public string _saleType { get; set; }

        public string _value { get; set; }
    }
}
