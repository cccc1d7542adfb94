using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using VeldaLia.Models;

namespace VeldaLia.Views;

/// <summary>
/// Maps an audit event's severity to an accent brush; with a <paramref name="parameter"/>
/// starting with "Action", maps the event's action instead. When the parameter ends with
/// "Soft", returns a translucent tint of that brush for the badge's own background.
/// </summary>
public class SeverityToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string parameter counts as the plain severity mode, so neither the
        // "Action" nor the "Soft" branch is taken.
        var mode = parameter as string ?? "";
        string key;
        if (mode.StartsWith("Action", StringComparison.Ordinal))
        {
            // Actions other than the two listed, and a null value, fall back to the primary
            // accent.
            key = (value as string) switch
            {
                "delete_user" => "AccentDangerBrush",
                "change_role" => "AccentWarningBrush",
                _ => "AccentPrimaryBrush",
            };
        }
        else
        {
            // Matching is ordinal and case-sensitive; any other severity string, or null, gets the
            // tertiary text brush.
            key = (value as string) switch
            {
                "critical" => "AccentDangerBrush",
                "high" => "AccentWarningBrush",
                "medium" => "AccentWarningBrush",
                _ => "TextTertiaryBrush",
            };
        }
        // Missing resources or no running Application fall back to gray rather than null, so
        // bindings always receive a brush.
        var brush = Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
        if (!mode.EndsWith("Soft", StringComparison.Ordinal)) return brush;

        // The badge needs a soft tint of the brush itself: recover the solid
        // colour and give it a low alpha channel.
        if (brush is not SolidColorBrush solid) return Brushes.Transparent;
        // 38 of 255 is roughly 15% opacity; for example an opaque red becomes a faint red wash
        // behind the badge text.
        byte a = 38;
        var tinted = new SolidColorBrush(Color.FromArgb(a, solid.Color.R, solid.Color.G, solid.Color.B));
        // Freezing makes the new brush immutable and usable across threads; a fresh one is built
        // on every call.
        tinted.Freeze();
        return tinted;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Maps an admin server's load [0..1] to an accent brush.</summary>
public class LoadToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any non-double value, including null or a boxed int, is treated as zero load.
        double load = value is double d ? d : 0;
        // Thresholds are strict: exactly 0.8 is still warning and exactly 0.5 is still secondary.
        var key = load > 0.8 ? "AccentDangerBrush" : load > 0.5 ? "AccentWarningBrush" : "AccentSecondaryBrush";
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Maps an online flag to an accent brush; the "Invert" parameter flips the flag.</summary>
public class BoolToOnlineBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-bool values count as offline, so with "Invert" they show as online.
        bool online = value is bool b && b;
        if (parameter as string == "Invert") online = !online;
        var key = online ? "AccentSecondaryBrush" : "AccentDangerBrush";
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Maps a per-IP DNSBL status to an accent brush, or — with the "Glyph" parameter —
/// to its shield glyph: listed, unknown, or on no monitored list.</summary>
public class DnsblStateConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        var status = value as DnsblIpStatus;
        // A null status reads as neither listed nor unknown, so it shows the clear state.
        var listed = status?.Listed ?? false;
        var unknown = status?.IsUnknown ?? false;
        // Listed wins over unknown when both flags are set, in both the glyph and the brush.
        if (parameter as string == "Glyph") return listed ? "\uE711" : unknown ? "\uE897" : "\uE73E";
        var key = listed ? "AccentDangerBrush" : unknown ? "AccentWarningBrush" : "AccentSecondaryBrush";
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Renders DNSBL listings (zone → returned record) as one line, ordered by zone.</summary>
public class ListingsToTextConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-dictionary values and empty dictionaries both render as an empty line.
        if (value is not IDictionary<string, string> dict || dict.Count == 0) return "";
        // Ordinal ordering keeps the line stable across cultures; an empty record shows just the
        // zone name.
        return string.Join(" · ", dict
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => string.IsNullOrEmpty(kv.Value) ? kv.Key : $"{kv.Key} ({kv.Value})"));
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Binds a load meter's pixel width: values[0] = load [0..1], values[1] = track width.</summary>
public class LoadToWidthConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Missing or non-double entries count as zero, which yields a zero-width meter.
        double load = values.Length > 0 && values[0] is double l ? l : 0;
        double width = values.Length > 1 && values[1] is double w ? w : 0;
        // Load is clamped to [0..1] so the bar never overflows its track; for example load 1.3 at
        // width 200 gives 200, and load 0.25 gives 50.
        return Math.Max(0, Math.Min(1, load)) * width;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
