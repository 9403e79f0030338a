/*
 * Order line with type, quantity, price, discount, sum, free-of-charge amount and nested modifier
 * items. The constants give the expected type values, and ItemConverter compares type with
 * CompoundType, ignoring case, to choose CompoundItem.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class Item
    {
        public const string ProductType = "Product";
        public const string CompoundType = "Compound";
        public const string ServiceType = "Service";

        public string? type { get; set; }
        public string? positionId { get; set; }
        public string? name { get; set; }
        public decimal qty { get; set; }
        public decimal price { get; set; }
        public List<Item>? appliedModifiers { get; set; }
        public decimal discount { get; set; }
        public string? productId { get; set; }
        public decimal sum { get; set; }
        public decimal freeOfCharge { get; set; }
    }
}
