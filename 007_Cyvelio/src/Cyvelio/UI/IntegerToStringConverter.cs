/*
 * Converts between an Int32 and its text for WPF bindings, using the binding's culture for both
 * formatting and parsing.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Cyvelio.UI {
    public class IntegerToStringConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            return System.Convert.ToString(value, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            try {
                return System.Convert.ToInt32(value, culture);
            } catch {
                // Text that does not parse, such as "12.5", or that falls outside the Int32 range
                // returns UnsetValue, which leaves the source value unchanged.
                return System.Windows.DependencyProperty.UnsetValue;
            }
        }
    }
}
