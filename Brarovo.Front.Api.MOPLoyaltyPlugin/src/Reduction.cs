/*
 * Reduction counts and values before and after the order total, held as strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class Reduction
    {
        public string reductionsAfterTotal { get; set; }

        public string itemsBeforeTotal { get; set; }

        public string itemsAfterTotal { get; set; }

        public string reductionValueAfterTotal { get; set; }

        public string reductionValueBeforeTotal { get; set; }

        public string itemsValueAfterTotal { get; set; }

        /// <summary>
        /// Each entry pairs a sale type with its value, with one list for each side of the total.
        /// </summary>
        public List<ItemsValueBeforeTotalSaleType> itemsValueBeforeTotalSaleType { get; set; }

        public List<ItemsValueAfterTotalSaleType> itemsValueAfterTotalSaleType { get; set; }
    }
}
