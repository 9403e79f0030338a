using System.Windows.Data;

namespace Brarovo.Front.Api.CourierTimeReturn.Converters
{
    /// <summary>
    /// Converter and parameter.
    /// </summary>
    public sealed class ValueConverterInfo
    {
        /// <summary>
        /// Конвертер.
        /// </summary>
        public IValueConverter Converter { get; set; }
        /// <summary>
        /// Параметры конвертации.
        /// </summary>
        public object Parameter { get; set; }
    }
}
