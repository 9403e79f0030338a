/*
 * Maps a CourierStatus to its localized display text from CourierTimeReturnLocalResources for
 * one-way bindings. Null or unset input yields UnsetValue, and any other input that is not one of
 * the three handled statuses throws.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Brarovo.Front.Api.CourierTimeReturn.Data;
using Brarovo.Front.Api.CourierTimeReturn.Resources;

namespace Brarovo.Front.Api.CourierTimeReturn.Converters
{
    /// <summary>
    /// Конвертер для <see cref="CourierStatus"/> в строку.
    /// </summary>
    [ValueConversion(typeof(CourierStatus), typeof(string))]
    public sealed class CourierStatusToStringConverter : IValueConverter
    {
        /// <summary>
        /// Конвертирует значение источника binding-а (<see cref="CourierStatus"/>)
        /// в строку для визуального элемента.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returning UnsetValue makes WPF use the binding's FallbackValue, or the property's
            // default, instead of showing text.
            if (value == DependencyProperty.UnsetValue || value == null)
                return DependencyProperty.UnsetValue;

            if (value is CourierStatus)
            {
                switch ((CourierStatus)value)
                {
                    case CourierStatus.Free:
                        return CourierTimeReturnLocalResources.CourierFreeStatus;
                    case CourierStatus.Appointed:
                        return CourierTimeReturnLocalResources.CourierAppointedStatus;
                    case CourierStatus.OnWay:
                        return CourierTimeReturnLocalResources.CourierOnWayStatus;
                }
            }
            // Reached both for a CourierStatus value without a case here and for a value of
            // another type; a boxed int 5, for example, is reported as "CourierStatus.5".
            string errorMessage = string.Format("CourierStatus.{0} has no converter option.", value);
            throw new InvalidEnumArgumentException(errorMessage);
        }

        /// <summary>
        /// Обратная конвертация не поддерживается.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only source-to-target conversion works, so a TwoWay binding that writes back through
            // this converter gets this exception.
            throw new NotSupportedException();
        }
    }
}
