/*
 * Pairs a sale type with its value, both strings, for after-total sums.
 */
namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class ItemsValueAfterTotalSaleType
    {
        public string _saleType { get; set; }

        public string _value { get; set; }
    }
}
