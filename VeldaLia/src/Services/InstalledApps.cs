/*
 * Builds a name-sorted list of installed programs that have a launchable executable, read from the
 * Windows uninstall registry entries. Enumerate walks three registry roots, and ReadEntry turns
 * each entry into an app or skips it. The executable comes from the display icon path or, failing
 * that, from a search of the install folder, and IsUsableExecutable filters both sources. Results
 * are keyed by executable path, ignoring case, so a program listed in several roots appears once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace VeldaLia.Services;

public sealed record InstalledApp(string Name, string ExecutablePath);

[SupportedOSPlatform("windows")]
public static class InstalledApps {
    private const string UninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// The order sets precedence with TryAdd: 64-bit machine entries win over the 32-bit view,
    /// which wins over the per-user hive.
    /// </summary>
    private static readonly (RegistryHive Hive, RegistryView View)[] UninstallRoots = [
        (RegistryHive.LocalMachine, RegistryView.Registry64),
        (RegistryHive.LocalMachine, RegistryView.Registry32),
        (RegistryHive.CurrentUser, RegistryView.Default),
    ];

    /// <summary>
    /// Matched as prefixes of the file name, so "unins000" and "updater" are both dropped.
    /// </summary>
    private static readonly string[] ExcludedExeNames = [
        "unins", "setup", "install", "vcredist", "crashpad", "crashhandler",
        "updater", "update", "repair", "helper", "service",
    ];

    public static List<InstalledApp> Enumerate() {
        var byPath = new Dictionary<string, InstalledApp>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var (hive, view) in UninstallRoots) {
            // A security or I/O error skips that whole root; other exceptions reach the caller.
            try {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var uninstall = baseKey.OpenSubKey(UninstallKey)) {
                    if (uninstall == null) {
                        continue;
                    }
                    foreach (var subName in uninstall.GetSubKeyNames()) {
                        using (var entry = uninstall.OpenSubKey(subName)) {
                            if (entry == null) {
                                continue;
                            }
                            var app = ReadEntry(entry);
                            if (app != null) {
                                byPath.TryAdd(app.ExecutablePath, app);
                            }
                        }
                    }
                }
            } catch (System.Security.SecurityException) {
            } catch (IOException) {
            }
        }

        return byPath.Values
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static InstalledApp? ReadEntry(RegistryKey entry) {
        // Hidden only when the value is a DWORD other than zero.
        if (entry.GetValue("SystemComponent") is int system && system != 0) {
            return null;
        }
        if (entry.GetValue("DisplayName") is not string name
                || string.IsNullOrWhiteSpace(name)) {
            return null;
        }
        // The install folder is searched only when the icon yields no usable exe.
        var exe = ExecutableFromIcon(entry.GetValue("DisplayIcon") as string)
               ?? ExecutableFromInstallLocation(
                      entry.GetValue("InstallLocation") as string, name);
        return exe is null ? null : new InstalledApp(name.Trim(), exe);
    }

    private static string? ExecutableFromIcon(string? displayIcon) {
        if (string.IsNullOrWhiteSpace(displayIcon)) {
            return null;
        }
        var path = displayIcon.Trim().Trim('"');
        // Strips an icon index, e.g. "C:\App\app.exe,0" becomes "C:\App\app.exe"; a comma at index
        // 2 or earlier is kept.
        int comma = path.LastIndexOf(',');
        if (comma > 2) {
            path = path[..comma];
        }
        path = path.Trim().Trim('"');
        return IsUsableExecutable(path) ? path : null;
    }

    private static string? ExecutableFromInstallLocation(string? installLocation,
                                                          string displayName) {
        if (string.IsNullOrWhiteSpace(installLocation)) {
            return null;
        }
        var folder = installLocation.Trim().Trim('"');
        if (!Directory.Exists(folder)) {
            return null;
        }
        try {
            var candidates = Directory
                .EnumerateFiles(folder, "*.exe", SearchOption.TopDirectoryOnly)
                .Where(IsUsableExecutable)
                .Select(path => new FileInfo(path))
                .ToList();
            if (candidates.Count == 0) {
                return null;
            }
            // Spaces are removed before a case-insensitive containment test, so "Foo Bar Editor"
            // matches "FooBar.exe"; the first match in enumeration order wins.
            var match = candidates.FirstOrDefault(f =>
                displayName.Replace(" ", "")
                    .Contains(Path.GetFileNameWithoutExtension(f.Name)
                                  .Replace(" ", ""),
                              StringComparison.OrdinalIgnoreCase));
            // With no name match, the largest executable by size is chosen.
            return (match ?? candidates.OrderByDescending(f => f.Length).First())
                .FullName;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }

    private static bool IsUsableExecutable(string path) {
        if (string.IsNullOrWhiteSpace(path)) {
            return false;
        }
        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        if (!File.Exists(path)) {
            return false;
        }
        var fileName = Path.GetFileNameWithoutExtension(path);
        return !ExcludedExeNames.Any(x =>
            fileName.StartsWith(x, StringComparison.OrdinalIgnoreCase));
    }
}
