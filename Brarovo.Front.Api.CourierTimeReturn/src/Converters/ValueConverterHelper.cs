using System.Windows.Data;

namespace Brarovo.Front.Api.CourierTimeReturn.Converters
{
    /// <summary>
    /// Вспомогательный класс для <see cref="IValueConverter"/>.
    /// </summary>
    internal static class ValueConverterHelper
    {
        /// <summary>
        /// Видимость true.
        /// </summary>
        internal static bool TrueIsVisible(object parameter)
        {
            // Null means the default mode, where true is visible; a non-bool parameter such as the
            // string "True" counts as false.
            return parameter == null || (parameter is bool && (bool)parameter);
        }
    }
}
