namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    using System;

    /// <summary>
    /// Апишные маппинги айтема продукта.
    /// </summary>
    public class External
    {
        /// <summary>
        /// Артикул.
        /// </summary>
        public string sku { get; set; }
    }

    /// <summary>
    /// Полиморфный класс. В зависимости от устанавливаемых значений определяет тип маппингов.
    /// </summary>
    public class Internal
    {
        /// <summary>
        /// Артикул.
        /// </summary>
        public string sku { get; set; }
        /// <summary>
        /// Id продукта.
        /// </summary>
        public Guid? productId { get; set; }
        /// <summary>
        /// Id размера продукта.
        /// </summary>
        public Guid? sizeId { get; set; }
        /// <summary>
        /// Id комбо набора.
        /// </summary>
        public Guid? comboId { get; set; }
        /// <summary>
        /// Id размера продукта из комбо набора.
        /// </summary>
        public Guid? comboSizeId { get; set; }
        /// <summary>
        /// Тип продукта.
        /// </summary>
        public string productType { get; set; }
        /// <summary>
        /// Id типа скидки.
        /// </summary>
        public Guid? discountTypeId { get; set; }
    }
}
