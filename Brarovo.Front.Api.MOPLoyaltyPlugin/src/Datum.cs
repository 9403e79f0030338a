namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    /// <summary>
    /// Главный класс с маппингами.
    /// </summary>
    public class Datum
    {
        /// <summary>
        /// Внутренние маппинги.
        /// </summary>
        public Internal @internal { get; set; }
        /// <summary>
        /// Внешние маппинги.
        /// </summary>
        public Internal external { get; set; }
    }
}
