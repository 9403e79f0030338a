namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    using System.Collections.Generic;

    /// <summary>
    /// Ответ, получаемый при запросе маппингов продуктов.
    /// </summary>
    public class MappingResponse
    {
        /// <summary>
        /// Произошла ли ошибка на сервере.
        /// </summary>
        public bool error { get; set; }
        /// <summary>
        /// Произошло ли предупреждение на сервере.
        /// </summary>
        public bool warning { get; set; }
        /// <summary>
        /// Данные маппингов.
        /// </summary>
        public List<Datum> data { get; set; }
        /// <summary>
        /// Ревизия маппингов.
        /// </summary>
        public int revision { get; set; }
    }
}
