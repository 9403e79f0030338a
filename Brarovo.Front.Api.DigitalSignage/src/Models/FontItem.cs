namespace Brarovo.Front.Api.DigitalSignage.Models
{
    /// <summary>
    /// Элемент доменного объекта "Шрифт"
    /// </summary>
    public class FontItem
    {
        /// <summary>
        /// Название шрифта
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Ссылка на скачивание
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// MIME-тип содержимого
        /// </summary>
        public string MimeType { get; set; }
    }
}
