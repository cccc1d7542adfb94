using System;
using System.IO;
using System.Linq;

namespace VeldaLia.Services;

/// <summary>Whether WireGuard for Windows, whose tools the service runs, is on this PC.</summary>
public static class WireGuardDetect
{
    /// <summary>wireguard.exe in its install folder under Program Files, or anywhere on PATH.</summary>
    public static bool IsInstalled
    {
        get
        {
            var installed = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe");
            if (File.Exists(installed)) return true;
            return (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Any(dir => File.Exists(Path.Combine(dir.Trim(), "wireguard.exe")));
        }
    }
}
