using System;
using System.Globalization;

namespace VeldaLia.Views;

/// <summary>Helpers for the admin console's DateTimeOffset bindings (relative/human time).</summary>
internal static class AdminTime
{
    /// <summary>"2m ago" style for recent timestamps, else a short date.</summary>
    public static string Relative(DateTimeOffset when)
    {
        // Future timestamps from clock skew are clamped to zero and read "just now".
        var delta = DateTimeOffset.UtcNow - when;
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;
        if (delta.TotalSeconds < 60) return "just now";
        // Casting truncates toward zero, so 119 seconds reads "1m ago".
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
        if (delta.TotalDays < 30) return $"{(int)delta.TotalDays}d ago";
        // At 30 days and beyond, the local date is shown in the current culture's month names.
        return when.LocalDateTime.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
    }
}
