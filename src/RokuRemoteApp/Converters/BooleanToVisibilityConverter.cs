/*
 * Turns a bool into WPF Visibility for one-way bindings. The parameter "FalseVisibility", in any
 * case, shows the element when the value is false. Any other parameter, or none, shows it when the
 * value is true, and a hidden element is Collapsed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RokuRemoteApp.Converters
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a non-bool value counts as false, so it collapses the element unless the
            // parameter is "FalseVisibility".
            bool boolValue = value is bool b && b;
            string param = parameter as string ?? string.Empty;

            if (param.Equals("TrueVisibility", StringComparison.OrdinalIgnoreCase))
                return boolValue ? Visibility.Visible : Visibility.Collapsed;

            if (param.Equals("FalseVisibility", StringComparison.OrdinalIgnoreCase))
                return !boolValue ? Visibility.Visible : Visibility.Collapsed;

            // Default fallback
            return boolValue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
