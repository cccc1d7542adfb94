using System.Globalization;
using System.Windows.Data;

namespace VeldaLia.Views;

/// <summary>
/// True when the collection in the second binding contains the string in the first.
/// </summary>
public class ContainsConverter : IMultiValueConverter
{
    /// <summary>
    /// Returns false, not an error, when either binding is not yet the expected type, as during
    /// initial binding.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values[1] is System.Collections.Generic.ICollection<string> collection &&
        values[0] is string name &&
        collection.Contains(name);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
        CultureInfo culture) => throw new NotSupportedException();
}
