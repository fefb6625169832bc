/*
 * Inverts a boolean into visibility for one-way bindings: only a boxed true collapses the element,
 * while false, null and non-bool values show it, and converting back throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EllaRa.App.Views;

/// True collapses, anything else shows.
public sealed class NotBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool flag && flag ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
