using System;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class ProductDescription
    {
        public Guid productId { get; set; }

        public Guid? sizeId { get; set; }

        public int price { get; set; }

        /// <summary>
        /// Идентификатор скидки для коффейного дисконта, нужен для передачи на оплату аббонемента.
        /// </summary>
        public Guid discount_type { get; set; }

        /// <summary>
        /// Является ли абонементом.
        /// </summary>
        public bool coffee { get; set; }
    }
}
