using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VeldaLia.Services.SplitTunnel;

/// <summary>
/// Converts between DOS paths (C:\...) and the kernel's device paths
/// (\Device\HarddiskVolumeN\...) through the drive letters' DOS device names.
/// </summary>
[SupportedOSPlatform("windows")]
internal static unsafe class DevicePath
{
    /// <summary>Null when the path has no drive letter or the drive has no device.</summary>
    public static string? ToDevicePath(string appPath)
    {
        if (appPath.Length < 3 || appPath[1] != ':' || !char.IsAsciiLetter(appPath[0]))
            return null;
        var device = QueryDosDevice(appPath[..2]);
        return device is null ? null : device + appPath[2..];
    }

    /// <summary>The DOS form of a device path; the path as given when no drive maps it.</summary>
    public static string ToDosPath(string devicePath)
    {
        for (var letter = 'A'; letter <= 'Z'; letter++)
        {
            var drive = letter + ":";
            var device = QueryDosDevice(drive);
            if (device is not null && devicePath.StartsWith(device + "\\", StringComparison.OrdinalIgnoreCase))
                return drive + devicePath[device.Length..];
        }
        return devicePath;
    }

    private static string? QueryDosDevice(string drive)
    {
        var buffer = new char[1024];
        fixed (char* p = buffer)
        {
            // The reply is a list of NUL-terminated names; the first is the drive's current target.
            var length = QueryDosDeviceW(drive, p, (uint)buffer.Length);
            if (length == 0)
                return null;
            return new string(p);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern uint QueryDosDeviceW(string deviceName, char* targetPath, uint max);
}
