/*
 * Turns a scan state into a brush for a one-way WPF binding: amber for a warning, red for an
 * error. Any other value, including null or a non-state object, yields
 * DependencyProperty.UnsetValue, so the target property keeps its fallback or default value.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Cyvelio
{
    /// <summary>
    /// Converts a <see cref="PathItem.SCAN_STATE"/> to the foreground brush used for the scan-progress indicator.
    /// <see cref="PathItem.SCAN_STATE.SCAN_WARNING"/>=amber, <see cref="PathItem.SCAN_STATE.SCAN_ERROR"/>=red,
    /// anything else=DependencyProperty.UnsetValue.
    /// </summary>
    public class ScanStateToBrushConverter : IValueConverter
    {
        private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromRgb(217, 119, 6));
        private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));

        /// <summary>
        /// Freezing makes the two shared static brushes unchangeable, so every binding can reuse
        /// them, even across threads.
        /// </summary>
        static ScanStateToBrushConverter()
        {
            WarningBrush.Freeze();
            ErrorBrush.Freeze();
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is PathItem.SCAN_STATE state)
            {
                switch (state)
                {
                    case PathItem.SCAN_STATE.SCAN_WARNING: return WarningBrush;
                    case PathItem.SCAN_STATE.SCAN_ERROR: return ErrorBrush;
                    default: return DependencyProperty.UnsetValue;
                }
            }
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// Converting back is not supported because the binding only flows from state to brush.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
