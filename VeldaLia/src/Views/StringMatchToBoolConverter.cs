/*
 * Two-way match for radio-style choices: true when the value's text equals the parameter's.
 */
using System.Globalization;
using System.Windows.Data;

namespace VeldaLia.Views;

public class StringMatchToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value?.ToString() == parameter?.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Checking writes the parameter back, or "" if it is null. Unchecking leaves the source
        // unchanged.
        return value is true ? parameter?.ToString() ?? "" : Binding.DoNothing;
    }
}
