/*
 * Converts bound values to booleans for WPF bindings, using lists of values that count as true or
 * as false. It converts booleans back to the True, False and Null objects.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;

namespace VeldeDor.Diskache {
    public class ObjectBooleanConverter : IValueConverter
    {
        public object True { get; set; }
        public object False { get; set; }
        public object Null { get; set; }

        private readonly Collection<object> trueValues = new Collection<object>();
        private readonly Collection<object> falseValues = new Collection<object>();
        public Collection<object> TrueValues { get { return this.trueValues; } }
        public Collection<object> FalseValues { get { return this.falseValues; } }

        /// <summary>
        /// Only bool and bool? targets are accepted. TrueValues is checked first, so a value in
        /// both lists yields true. A value in neither list gives null for bool? but throws for
        /// bool.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (targetType != typeof(bool) && targetType != typeof(bool?))
                throw new ArgumentException("Target types supported: bool, Nullable<bool>", "targetType");

            if (this.trueValues.Contains(value))
                return true;
            if (this.falseValues.Contains(value))
                return false;

            if (targetType != typeof(bool?))
                throw new ArgumentException("Value is not in true or false list and target type is not Nullable<bool>.", "value");

            return null;
        }

        /// <summary>
        /// Null returns the Null object, a boxed bool picks True or False, and any other type
        /// throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value == null)
                return this.Null;

            if (!(value is bool?))
                throw new ArgumentException("Value must be of type bool or Nullable<bool>");

            return (bool)value ? this.True : this.False;
        }
    }
}
