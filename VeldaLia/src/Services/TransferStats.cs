using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;

namespace VeldaLia.Services;

/// <summary>
/// The tunnel adapter's traffic as the stats view shows it: speeds as "612 KB/s", totals as
/// "1.8 GB".
/// </summary>
public static class TransferStats
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// The named adapter's received and sent byte counters; null when there is no such adapter or
    /// it cannot be read.
    /// </summary>
    public static (long Received, long Sent)? Read(string adapterName)
    {
        try
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase));
            if (adapter is null) return null;
            var stats = adapter.GetIPStatistics();
            return (stats.BytesReceived, stats.BytesSent);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// One direction between two readings of its counter <paramref name="seconds"/> apart: the
    /// speed, and the total the adapter has carried. A counter below the last reading belongs to a
    /// new adapter and counts from zero.
    /// </summary>
    public static (string Speed, string Total) Figures(long previous, long current, double seconds)
    {
        var moved = current >= previous ? current - previous : current;
        return (Format(moved / seconds) + "/s", Format(current));
    }

    /// <summary>In 1024 steps, with one decimal below ten: "512 B", "4.2 MB", "240 MB".</summary>
    private static string Format(double bytes)
    {
        var unit = 0;
        while (bytes >= 1024 && unit < Units.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }
        var number = bytes.ToString(unit > 0 && bytes < 10 ? "0.0" : "0", CultureInfo.InvariantCulture);
        return $"{number} {Units[unit]}";
    }
}
