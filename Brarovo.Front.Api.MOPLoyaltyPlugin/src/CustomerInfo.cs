namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    /// <summary>
    /// Информация о данном, полученном из QR.
    /// </summary>
    public class CustomerInfo
    {
        /// <summary>
        /// Идентификатор клиента. 
        /// </summary>
        public string CustomerId { get; set; }
        /// <summary>
        /// Почта клиента.
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// Имя клента.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Id профиля клиента.
        /// </summary>
        public string ProfileUuid { get; set; }
    }
}
