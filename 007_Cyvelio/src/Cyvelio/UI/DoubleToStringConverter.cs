/*
 * Converts between a double and its text for WPF bindings, using the binding's culture, so "1,5"
 * under de-DE becomes 1.5 on the way back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Cyvelio.UI {
    public class DoubleToStringConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            return System.Convert.ToString(value, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            try {
                return System.Convert.ToDouble(value, culture);
            } catch {
                // Unparsable text such as "" or "abc" yields UnsetValue, which leaves the source
                // value unchanged.
                return System.Windows.DependencyProperty.UnsetValue;
            }
        }
    }
}
