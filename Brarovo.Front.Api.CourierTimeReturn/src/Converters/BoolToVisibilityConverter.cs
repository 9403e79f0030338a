using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Brarovo.Front.Api.CourierTimeReturn.Converters
{
    /// <summary>
    /// Конвертер, который преобразует значение bool в <see cref="Visibility"/>.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Конвертирует значение источника binding-а (view model data)
        /// в значение для визуального элемента (bool в <see cref="Visibility"/>).
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or unset input yields UnsetValue, so the binding falls back instead of casting
            // null to bool.
            if (value == null || Equals(value, DependencyProperty.UnsetValue))
                return DependencyProperty.UnsetValue;

            // With no parameter or a true parameter, true shows the element; a false or non-bool
            // parameter inverts it, and false then shows it.
            if (ValueConverterHelper.TrueIsVisible(parameter))
                return (bool)value ? Visibility.Visible : Visibility.Collapsed;
            else
                return (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Конвертирует значение визуального элемента (<see cref="Visibility"/>)
        /// обратно в значение источника binding-а (bool).
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            if (value == null || Equals(value, DependencyProperty.UnsetValue))
                return DependencyProperty.UnsetValue;

            // Any value that is not a Visibility converts back to false; Hidden counts as neither
            // visible nor collapsed, so it maps to false in both modes.
            return ValueConverterHelper.TrueIsVisible(parameter) ? value is Visibility && (Visibility)value == Visibility.Visible
                : value is Visibility && (Visibility)value == Visibility.Collapsed;
        }
    }
}
