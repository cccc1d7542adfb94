using System.Globalization;
using System.Windows;
using System.Windows.Data;
using VeldaLia.Models;

namespace VeldaLia.Views;

/// <summary>
/// Render-time label for a server row. Inside a country group (or in the
/// city-first list) the title is the city, elsewhere the country. The subtitle
/// leaves out what the title or the group header already shows and adds a P2P
/// tag; the flag is hidden inside a group.
/// </summary>
public class ServerRowConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        // Index 0 is the server, 1 the list mode or scope string, 2 the group's item count;
        // anything but a server leaves the binding unset.
        if (values[0] is not ServerInfo server) return DependencyProperty.UnsetValue;

        // A country group of one server is treated as ungrouped, so its row still shows the flag
        // and country title.
        var grouped = values[1] is string mode && mode == "Grouped" &&
                      values[2] is int count && count > 1;
        // Grouped rows are city-first too, since the group header already names the country.
        var cityFirst = grouped ||
                        (values[1] is string scope && scope == "CityFirst");
        var country = CountryCodeToNameConverter.DisplayName(server.Location);

        // The subtitle's first part is empty inside a group and the P2P tag may be empty; empty
        // parts are dropped so no stray separator appears, for example "Germany · P2P" or just
        // "P2P".
        return parameter switch
        {
            "Flag" => grouped ? Visibility.Collapsed : Visibility.Visible,
            "Title" => cityFirst ? server.City : country,
            _ => string.Join(
                " · ",
                new[]
                {
                    grouped ? "" : cityFirst ? country : server.City,
                    server.P2pEnabled ? "P2P" : "",
                }.Where(part => part.Length > 0)),
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
        CultureInfo culture) => throw new NotSupportedException();
}
