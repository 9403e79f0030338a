/*
 * Line-item view of a transaction. Quantities and flags are held as strings, while prices and
 * taxes are decimals. It nests a tax chain, production areas and an applied-promotion record.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class ItemView
    {
        /// <summary>
        /// JsonIgnore keeps the sequence number out of Json.NET output, and deserialization never
        /// fills it.
        /// </summary>
        [JsonIgnore]
        public string _seqNo { get; set; }

        public string itemCode { get; set; }

        public string productCode { get; set; }

        public string quantity { get; set; }

        public string grilledQuantity { get; set; }

        public string AutoCondiment { get; set; }

        /// <summary>
        /// The price and tax fields are decimals rather than strings, so they serialize as JSON
        /// numbers.
        /// </summary>
        public decimal unitPrice { get; set; }

        public decimal netUnitPrice { get; set; }

        public decimal unitTax { get; set; }

        public decimal totalPrice { get; set; }

        public decimal netTotalPrice { get; set; }

        public decimal totalTax { get; set; }

        public decimal ADTotalPrice { get; set; }

        public decimal ADNetTotalPrice { get; set; }

        public decimal ADTotalTax { get; set; }

        /// <summary>
        /// Holds a single Tax entry, not a list.
        /// </summary>
        public TaxChain taxChain { get; set; }

        public string description { get; set; }

        public string longName { get; set; }

        public string dtName { get; set; }

        public string level { get; set; }

        public string prodAction { get; set; }

        public string productType { get; set; }

        public string familyGroup { get; set; }

        public string category { get; set; }

        public string quantityChanged { get; set; }

        public string quantityPromo { get; set; }

        public string quantityItemPromo { get; set; }

        public string isGrillLine { get; set; }

        public string colorRGB { get; set; }

        public string saleOrder { get; set; }

        public string grillReason { get; set; }

        public string showChosenItemAsIngredient { get; set; }

        public string displayOrder { get; set; }

        public string displayGroup { get; set; }

        public string showWay { get; set; }

        public string dayPart { get; set; }

        public string specialModifiers { get; set; }

        public string componentMinQtd { get; set; }

        public string componentMaxQtd { get; set; }

        public string componentDefaultQtd { get; set; }

        public string showOnCOD { get; set; }

        public string currentSelected { get; set; }

        /// <summary>
        /// Each area writes its text content under the "#text" key.
        /// </summary>
        public List<ProductionArea> ProductionArea { get; set; }

        public string DeliveryEarlyQty { get; set; }

        public string isCYT { get; set; }

        public string sellSequence { get; set; }

        public string displayNumbersInsteadofModifiers { get; set; }

        /// <summary>
        /// This is the promotion data that does appear in the item's JSON. It is immutable and set
        /// only through its constructor.
        /// </summary>
        public PromotionApplied PromotionApplied { get; set; }

        /// <summary>
        /// Kept out of JSON, so the full promotion reference stays in memory only.
        /// </summary>
        [JsonIgnore]
        public ItemPromotion Promotion { get; set; }
    }
}
