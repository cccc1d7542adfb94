/*
 * Turns a bound location code into the country name shown in the UI. The whole lookup sits in the
 * static DisplayName helper, so ServerRowConverter reuses it without a converter instance. The
 * conversion runs one way only.
 */
using System.Globalization;
using System.Windows.Data;

namespace VeldaLia.Views;

/// <summary>
/// Maps an ISO 3166-1 alpha-2 country code (the server list's key) to a display
/// name by a static case-insensitive dictionary. Unknown codes pass through
/// trimmed and upper-cased.
/// </summary>
public class CountryCodeToNameConverter : IValueConverter
{
    /// <summary>
    /// The comparer makes keys match regardless of case. Both GB and UK give the same name.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["US"] = "United States",
        ["GB"] = "United Kingdom",
        ["UK"] = "United Kingdom",
        ["DE"] = "Germany",
        ["FR"] = "France",
        ["NL"] = "Netherlands",
        ["CH"] = "Switzerland",
        ["ES"] = "Spain",
        ["IT"] = "Italy",
        ["CA"] = "Canada",
        ["AU"] = "Australia",
        ["JP"] = "Japan",
        ["SG"] = "Singapore",
        ["CL"] = "Chile",
        ["SE"] = "Sweden",
        ["NO"] = "Norway",
        ["FI"] = "Finland",
        ["PL"] = "Poland",
        ["RO"] = "Romania",
        ["IE"] = "Ireland",
        ["IN"] = "India",
        ["BR"] = "Brazil",
        ["ZA"] = "South Africa",
        ["AE"] = "United Arab Emirates",
        ["HK"] = "Hong Kong",
        ["KR"] = "South Korea",
        ["NZ"] = "New Zealand",
        ["PT"] = "Portugal",
        ["AT"] = "Austria",
        ["BE"] = "Belgium",
        ["DK"] = "Denmark",
        ["CZ"] = "Czechia",
        ["MX"] = "Mexico",
        ["AR"] = "Argentina",
        ["TR"] = "Turkey",
        ["IL"] = "Israel",
        ["TW"] = "Taiwan",
        ["UA"] = "Ukraine",
        ["LU"] = "Luxembourg",
        ["BG"] = "Bulgaria",
        ["RS"] = "Serbia",
        ["EE"] = "Estonia",
        ["LV"] = "Latvia",
        ["LT"] = "Lithuania",
        ["GR"] = "Greece",
        ["HU"] = "Hungary",
        ["SK"] = "Slovakia",
        ["MD"] = "Moldova",
        ["IS"] = "Iceland",
        ["CY"] = "Cyprus",
    };

    /// <summary>
    /// Any non-string value becomes null here, so it shows as an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        DisplayName(value as string);

    internal static string DisplayName(string? value)
    {
        // Trimming comes before upper-casing, so " de " becomes "DE" (Germany) and " xx " becomes
        // "XX".
        var code = value?.Trim().ToUpperInvariant();
        // Null, empty or whitespace-only input gives "" rather than null, so bound text never
        // shows a stray code.
        if (string.IsNullOrEmpty(code)) return "";
        return Names.TryGetValue(code, out var name) ? name : code;
    }

    /// <summary>
    /// Display names are never parsed back into codes.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
