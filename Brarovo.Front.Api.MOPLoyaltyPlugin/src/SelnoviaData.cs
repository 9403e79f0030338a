using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class SelnoviaData : IStorageItem
    {
        public Guid orderId { get; set; }

        public List<DiscountData> discounts { get; set; } = new List<DiscountData>();

        public List<PromotionData> data { get; set; }

        public string userId { get; set; }

        /// <summary>
        /// Были ли данные промоушена уже отосланы на оплату аббонментов(чтобы не было дублирования запросов).
        /// </summary>
        public bool processed { get; set; } = false;
    }

    public class DiscountData
    {
        public Guid discountTypeId { get; set; }

        /// <summary>
        /// Названия всех скидок для определённого типа.
        /// </summary>
        public List<(Guid id, decimal discount)> discounts { get; set; } = new List<(Guid, decimal)>();
    }
}
