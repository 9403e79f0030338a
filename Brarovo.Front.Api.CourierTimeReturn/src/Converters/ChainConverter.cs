/*
 * Runs a binding value through a list of converters, handing each step's output to the next step
 * along with that entry's own parameter.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Brarovo.Front.Api.CourierTimeReturn.Converters
{
    /// <summary>
    /// Конвертер, который последовательно применяет цепочку конвертеров.
    /// </summary>
    public sealed class ChainConverter : IValueConverter
    {
        /// <summary>
        /// Конвертация из биндинга в target.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding's converter parameter must be an IEnumerable of ValueConverterInfo; a
            // null parameter or an element of another type throws, and an empty list returns the
            // value unchanged. Every step is asked for typeof(object) instead of the real
            // targetType.
            return ((IEnumerable)parameter).Cast<ValueConverterInfo>()
                .Aggregate(value, (current, converterInfo) =>
                    converterInfo.Converter.Convert(current, typeof(object), converterInfo.Parameter, culture));
        }

        /// <summary>
        /// Конвертация из target в биндинг.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Walks the same list backwards so the last converter that Convert applied is undone
            // first; with A then B, ConvertBack calls B.ConvertBack and then A.ConvertBack.
            return ((IEnumerable)parameter).Cast<ValueConverterInfo>().Reverse()
                .Aggregate(value, (current, converterInfo) =>
                    converterInfo.Converter.ConvertBack(current, typeof(object), converterInfo.Parameter, culture));
        }
    }
}
