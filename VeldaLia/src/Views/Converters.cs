/*
 * Value converters for WPF bindings: one maps a load fraction to a theme brush, one maps it to a
 * bar width, and one hides its target when the text is blank. All are one-way, and their
 * ConvertBack methods throw NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VeldaLia.Views;

public class LoadToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-double values, including null, fall back to the secondary text brush. Brushes are
        // looked up by key in the application resources on each call.
        if (value is not double load)
        {
            return System.Windows.Application.Current.Resources["TextSecondaryBrush"];
        }

        // Load is a fraction, so 0.65 becomes 65 and selects the warning brush. A load of 80 or
        // more selects the danger brush.
        var percent = load * 100.0;
        
        if (percent < 50)
        {
            return System.Windows.Application.Current.Resources["AccentSecondaryBrush"];
        }
        if (percent < 80)
        {
            return System.Windows.Application.Current.Resources["AccentWarningBrush"];
        }
        return System.Windows.Application.Current.Resources["AccentDangerBrush"];
    }
    
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class LoadToBarWidthConverter : IValueConverter
{
    private const double Track = 24.0;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Loads are clamped to 0–1 and non-doubles count as 0. The 4-unit floor keeps a sliver
        // visible, so 0.1 gives 2.4, which is raised to 4, while 1.5 clamps to a full 24.
        var load = value is double d ? Math.Clamp(d, 0.0, 1.0) : 0.0;
        return Math.Max(4.0, Track * load);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class NonEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
