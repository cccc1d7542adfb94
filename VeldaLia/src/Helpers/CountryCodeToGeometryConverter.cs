using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace VeldaLia.Helpers;

/// <summary>
/// Converts a country code into a WPF <see cref="Geometry"/> supplied by
/// <see cref="CountryOutline"/>. Non-string values are treated as an empty code.
/// </summary>
public class CountryCodeToGeometryConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string value becomes an empty code, so the outline lookup always receives
        // a string and never null.
        var code = (value as string) ?? "";
        return CountryOutline.GetGeometry(code);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                        => Binding.DoNothing;
}
