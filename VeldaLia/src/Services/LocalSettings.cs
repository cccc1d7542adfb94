/*
 * Holds the registry key path for local settings; it is settable.
 */
using Microsoft.Win32;

namespace VeldaLia.Services;

internal static class LocalSettings {
    internal static string KeyPath { get; set; } = @"SOFTWARE\Dravetra\VeldaLia";
}
