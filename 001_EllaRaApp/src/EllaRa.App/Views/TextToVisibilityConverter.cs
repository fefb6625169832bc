/*
 * Shows an element only when the bound text has a non-whitespace character; null, empty,
 * all-whitespace and non-string values collapse it, and ConvertBack throws, so bindings must be
 * one-way.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EllaRa.App.Views;

/// Blank or missing text collapses, any other text shows.
public sealed class TextToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
