/*
 * Shows an element unless the value's text equals the parameter. Two nulls count as equal and
 * collapse it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VeldaLia.Views;

public class StringNotMatchToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value?.ToString() != parameter?.ToString() ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way: changes on the target never reach the source.
        return Binding.DoNothing;
    }
}
