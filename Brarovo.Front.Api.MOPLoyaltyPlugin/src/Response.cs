namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    /// <summary>
    /// Базовый ответ от удалёного сервера.
    /// </summary>
    public class Response
    {
        /// <summary>
        /// Код ошибки.
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// Cообщение об ошибке.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
