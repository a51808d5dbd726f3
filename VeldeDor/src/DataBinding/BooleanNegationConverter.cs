/*
 * Negates a bound value in both directions, treating any non-bool input, including null, as false
 * so it yields true.
 */
using System;
using System.Windows.Data;

namespace VeldeDor.DataBinding
{
    sealed class BooleanNegationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo language) =>
           !(value is bool boolVal) || !boolVal;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo language)
        {
            return !(value is bool boolVal) || !boolVal;
        }
    }
}
