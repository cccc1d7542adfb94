/*
 * Averages the Load of the ServerInfo items in a group and returns either a percent caption or,
 * with the "Brush" parameter, the colour LoadToColorConverter picks.
 */
using System.Collections;
using System.Globalization;
using System.Windows.Data;
using VeldaLia.Models;

namespace VeldaLia.Views;

/// <summary>
/// Converts a server group's items into the average-load caption text.
/// </summary>
public class GroupAvgLoadConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Items that are not ServerInfo are skipped, and an empty group averages to 0.
        var avg = value is IEnumerable items ? items.OfType<ServerInfo>().Select(s => s.Load).DefaultIfEmpty(0).Average() : 0.0;
        if (parameter as string == "Brush") return new LoadToColorConverter().Convert(avg, targetType, parameter, culture);
        // The value is truncated, not rounded: 0.456 gives "45% load".
        return $"{(int)(avg * 100)}% load";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
