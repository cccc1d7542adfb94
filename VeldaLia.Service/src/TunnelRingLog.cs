/*
 * Reads the tunnel service's binary ring log through a read-only memory map and rewrites it as
 * text lines stamped with UTC ISO 8601 times. Capture is the entry point and turns any error into
 * an info log entry; Read parses the slots and returns nothing when the magic does not match.
 * Entries are sorted by timestamp because the ring's slot order wraps around.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

namespace VeldaLia.Services;

/// <summary>
/// Copies the ring log the wireguard-windows tunnel service keeps in log.bin
/// into a text file beside the service log, oldest entry first. Layout: an
/// 8-byte header starting with a 32-bit magic, then 2048 slots of
/// [int64 nanoseconds][512-byte NUL-terminated UTF-8].
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class TunnelRingLog
{
    private const uint Magic = 0x0BAD_BABE;
    private const int HeaderBytes = 8;
    private const int MaxLineLen = 512;
    /// <summary>
    /// Each slot is 8 timestamp bytes plus 512 text bytes, 520 in all; slot i starts at 8 + i *
    /// 520, so slot 2 starts at 1048.
    /// </summary>
    private const int LineBytes = MaxLineLen + 8;
    private const int MaxLines = 2048;

    public static string DestinationPath => Path.Combine(Logger.ServiceLogDirectory, "tunnel-ring.log");

    public static void Capture(string tunnelConfigDirectory)
    {
        try
        {
            var source = Path.Combine(tunnelConfigDirectory, "log.bin");
            if (!File.Exists(source))
                return;
            var lines = Read(source);
            if (lines.Count == 0)
                return;
            Directory.CreateDirectory(Logger.ServiceLogDirectory);
            var sb = new StringBuilder();
            foreach (var (ns, line) in lines)
            {
                // Nanoseconds are cut to whole milliseconds, so 1_500_999_999 ns becomes 1500 ms.
                var utc = DateTimeOffset.FromUnixTimeMilliseconds(ns / 1_000_000);
                sb.AppendLine($"{utc.UtcDateTime:O}  {line}");
            }
            // Replaces the previous capture rather than appending to it.
            File.WriteAllText(DestinationPath, sb.ToString());
        }
        catch (Exception ex)
        {
            // Best-effort observability. The diagnosis must never break a connect.
            Logger.Info($"Tunnel ring log capture skipped: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static List<(long Ns, string Line)> Read(string path)
    {
        var result = new List<(long Ns, string Line)>();
        // FileShare.ReadWrite lets the file open while the tunnel service still has it open for
        // writing.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var mmf = MemoryMappedFile.CreateFromFile(file, null, 0, MemoryMappedFileAccess.Read,
            HandleInheritability.None, leaveOpen: false);
        // The whole file is mapped. A file shorter than the header plus 2048 slots makes a read
        // throw, which Capture catches.
        using var view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        if (view.ReadUInt32(0) != Magic)
            return result;
        var buffer = new byte[MaxLineLen];
        for (int i = 0; i < MaxLines; i++)
        {
            var slot = HeaderBytes + i * LineBytes;
            var ns = view.ReadInt64(slot);
            // A zero timestamp marks a slot that was never written.
            if (ns == 0)
                continue;
            view.ReadArray(slot + 8, buffer, 0, MaxLineLen);
            // A slot without a NUL in its 512 bytes gives -1 and is skipped, as is an empty line.
            var length = Array.IndexOf(buffer, (byte)0);
            if (length <= 0)
                continue;
            result.Add((ns, Encoding.UTF8.GetString(buffer, 0, length)));
        }
        result.Sort((a, b) => a.Ns.CompareTo(b.Ns));
        return result;
    }
}
