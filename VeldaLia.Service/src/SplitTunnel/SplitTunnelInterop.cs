// Contract between the service and the split-tunnel kernel driver.
//
// The IOCTL codes and the structures have to match the driver's header bit
// for bit. Keep the two in step.

using System.Buffers.Binary;
using System.Net;
using System.Runtime.Versioning;
using System.Text;

namespace VeldaLia.Services.SplitTunnel;

[SupportedOSPlatform("windows")]
internal static class SplitTunnelInterop
{
    /// <summary>
    /// The symbolic link through which the driver's device is opened.
    /// </summary>
    public const string DeviceSymbolicName = @"\\.\SECRIASPLITTUNNEL";

    /// <summary>A vendor-defined device type (0x8000 and above).</summary>
    private const uint DeviceType = 0x8000;

    private const uint MethodBuffered = 0;
    private const uint MethodNeither = 3;

    // CTL_CODE with FILE_ANY_ACCESS; clear-configuration and reset are
    // METHOD_NEITHER, everything else is METHOD_BUFFERED.
    private static uint CtlCode(uint function, uint method) =>
        (DeviceType << 16) | (function << 2) | method;

    /// <summary>
    /// Each code packs the vendor device type into bits 16 and up, the function number into bits 2
    /// and up, and the transfer method into the low two bits, with the access bits left zero. For
    /// example, CtlCode(1, 0) is 0x80000000 | 4 = 0x80000004 and CtlCode(8, 3) is 0x80000000 | 0x20
    /// | 3 = 0x80000023. Renumbering a function changes its code on the wire.
    /// </summary>
    public static readonly uint Initialize            = CtlCode(1, MethodBuffered);
    public static readonly uint DequeueEvent          = CtlCode(2, MethodBuffered);
    public static readonly uint RegisterProcesses     = CtlCode(3, MethodBuffered);
    public static readonly uint RegisterIpAddresses   = CtlCode(4, MethodBuffered);
    public static readonly uint GetIpAddresses        = CtlCode(5, MethodBuffered);
    public static readonly uint SetConfiguration      = CtlCode(6, MethodBuffered);
    public static readonly uint GetConfiguration      = CtlCode(7, MethodBuffered);
    public static readonly uint ClearConfiguration    = CtlCode(8, MethodNeither);
    public static readonly uint GetState              = CtlCode(9, MethodBuffered);
    public static readonly uint QueryProcess          = CtlCode(10, MethodBuffered);
    public static readonly uint Reset                 = CtlCode(11, MethodNeither);

    // ---- ST_SUB_LAYER_GUIDS: two contiguous GUIDs ----

    public const int SubLayerGuidsSize = 32;

    /// <summary>
    /// The baseline GUID fills bytes 0–15 and the DNS GUID fills bytes 16–31, each written in
    /// Guid's own byte layout. Each 16-byte slice exactly fits a GUID, so the ignored TryWriteBytes
    /// result is never false.
    /// </summary>
    public static byte[] SerializeSubLayerGuids(Guid baseline, Guid dns)
    {
        var buffer = new byte[SubLayerGuidsSize];
        baseline.TryWriteBytes(buffer.AsSpan(0, 16));
        dns.TryWriteBytes(buffer.AsSpan(16, 16));
        return buffer;
    }

    // ---- ST_IP_ADDRESSES: four raw address blocks, all network byte order ----

    public const int IpAddressesSize = 40;

    /// <summary>
    /// The blocks sit at fixed offsets: tunnel IPv4 at 0, internet IPv4 at 4, tunnel IPv6 at 8 and
    /// internet IPv6 at 24, filling all 40 bytes. A null address leaves its block as zeros.
    /// </summary>
    public static byte[] SerializeAddresses(SplitTunnelAddresses addresses)
    {
        var buffer = new byte[IpAddressesSize];
        WriteAddress(buffer.AsSpan(0, 4), addresses.TunnelV4, 4);
        WriteAddress(buffer.AsSpan(4, 4), addresses.InternetV4, 4);
        WriteAddress(buffer.AsSpan(8, 16), addresses.TunnelV6, 16);
        WriteAddress(buffer.AsSpan(24, 16), addresses.InternetV6, 16);
        return buffer;
    }

    public static SplitTunnelAddresses DeserializeAddresses(ReadOnlySpan<byte> buffer)
    {
        // A longer buffer is accepted and any bytes past offset 40 are ignored.
        if (buffer.Length < IpAddressesSize)
        {
            throw new ArgumentException(
                $"ST_IP_ADDRESSES needs {IpAddressesSize} bytes, got {buffer.Length}", nameof(buffer));
        }
        // The slices use the same offsets as SerializeAddresses, so a serialised value reads back
        // into the same four fields.
        return new SplitTunnelAddresses(
            ReadAddress(buffer[..4]),
            ReadAddress(buffer[4..8]),
            ReadAddress(buffer[8..24]),
            ReadAddress(buffer[24..40]));
    }

    private static void WriteAddress(Span<byte> destination, IPAddress? address, int expectedLength)
    {
        if (address is null)
        {
            return;
        }
        // GetAddressBytes gives network byte order, so the bytes are copied as they are. Passing
        // an IPv6 address for a 4-byte block throws "is not a 32-bit address".
        var bytes = address.GetAddressBytes();
        if (bytes.Length != expectedLength)
        {
            throw new ArgumentException($"{address} is not a {expectedLength * 8}-bit address", nameof(address));
        }
        bytes.CopyTo(destination);
    }

    private static IPAddress? ReadAddress(ReadOnlySpan<byte> source)
    {
        foreach (var b in source)
        {
            if (b != 0)
            {
                return new IPAddress(source);
            }
        }
        return null;
    }

    // ---- ST_CONFIGURATION: a binary table of device paths ----

    private const int ConfigHeaderSize = 16;
    private const int ConfigEntrySize = 16;

    /// <summary>
    /// Serialises device paths into the ST_CONFIGURATION layout: a table of
    /// (offset,length) entries, then the path bytes it points at. All lengths
    /// in bytes.
    /// </summary>
    public static byte[] SerializeConfiguration(IReadOnlyList<string> devicePaths)
    {
        // Encoding.Unicode is UTF-16LE and string.Length counts UTF-16 code units, so Length * 2
        // is the exact encoded byte count.
        var payloadSize = devicePaths.Sum(p => p.Length * 2);
        // Two paths of 10 and 20 characters give 16 + 2 * 16 + 60 = 108 bytes.
        var totalSize = ConfigHeaderSize + ConfigEntrySize * devicePaths.Count + payloadSize;
        var buffer = new byte[totalSize];

        // The header holds the entry count and then the total buffer size, each as a little-endian
        // 64-bit value.
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(0, 8), (ulong)devicePaths.Count);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(8, 8), (ulong)totalSize);

        // Path offsets stored in entries count from the start of the data area, not from the start
        // of the buffer. In the example above the first path gets offset 0 and the second gets
        // offset 20.
        var dataOffset = ConfigHeaderSize + ConfigEntrySize * devicePaths.Count;
        ulong cursor = 0;

        for (var i = 0; i < devicePaths.Count; i++)
        {
            var entryOffset = ConfigHeaderSize + ConfigEntrySize * i;
            var pathLength = devicePaths[i].Length * 2;

            BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(entryOffset, 8), cursor);
            // Only bytes 0–9 of each 16-byte entry are written (offset, then byte length), and the
            // remaining six bytes stay zero.
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(entryOffset + 8, 2), (ushort)pathLength);
            Encoding.Unicode.GetBytes(devicePaths[i], buffer.AsSpan(dataOffset + (int)cursor, pathLength));

            cursor += (ulong)pathLength;
        }
        return buffer;
    }

    /// <summary>
    /// Entries are located from the header's count alone, and the total-size field is not read. A
    /// buffer shorter than the header yields an empty list. Each path is read from the data area at
    /// its entry's offset plus the table's end.
    /// </summary>
    public static List<string> DeserializeConfiguration(ReadOnlySpan<byte> buffer)
    {
        var paths = new List<string>();
        if (buffer.Length < ConfigHeaderSize)
        {
            return paths;
        }
        var appCount = BinaryPrimitives.ReadUInt64LittleEndian(buffer[..8]);
        var dataOffset = ConfigHeaderSize + ConfigEntrySize * (int)appCount;

        for (var i = 0; i < (int)appCount; i++)
        {
            var entryOffset = ConfigHeaderSize + ConfigEntrySize * i;
            var pathOffset = (int)BinaryPrimitives.ReadUInt64LittleEndian(buffer.Slice(entryOffset, 8));
            var pathLength = (int)BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(entryOffset + 8, 2));
            paths.Add(Encoding.Unicode.GetString(buffer.Slice(dataOffset + pathOffset, pathLength)));
        }
        return paths;
    }

    // ---- ST_PROCESS_TREE: a flat snapshot of processes ----

    private const int ProcessHeaderSize = 16;
    private const int ProcessEntrySize = 32;

    /// <summary>
    /// Serialises a process tree into the ST_PROCESS layout: a table of
    /// (id, parent, path offset, path length), then the device paths.
    /// Path lengths are in bytes, matching <see cref="SerializeConfiguration"/>.
    /// Processes with no path get length 0.
    /// </summary>
    public static byte[] SerializeProcessTree(IReadOnlyList<ProcessTreeEntry> processes)
    {
        // An empty process set is rejected here, before anything is sent to the driver.
        if (processes.Count == 0)
        {
            throw new ArgumentException("The driver rejects an empty process set", nameof(processes));
        }

        // The sizing works the same way as for the configuration, but with 32-byte entries. For
        // example, one process with a 5-character path gives 16 + 32 + 10 = 58 bytes.
        var payloadSize = processes.Sum(p => p.DevicePath.Length * 2);
        var totalSize = ProcessHeaderSize + ProcessEntrySize * processes.Count + payloadSize;
        var buffer = new byte[totalSize];

        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(0, 8), (ulong)processes.Count);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(8, 8), (ulong)totalSize);

        var dataOffset = ProcessHeaderSize + ProcessEntrySize * processes.Count;
        ulong cursor = 0;

        for (var i = 0; i < processes.Count; i++)
        {
            var entryOffset = ProcessHeaderSize + ProcessEntrySize * i;
            var process = processes[i];
            var pathLength = process.DevicePath.Length * 2;

            // Entry layout: process id at 0, parent id at 8, path offset at 16 and 16-bit byte
            // length at 24. Bytes 26–31 stay zero.
            BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(entryOffset, 8), process.ProcessId);
            BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(entryOffset + 8, 8), process.ParentProcessId);
            // A zero-length entry gets offset 0.
            BinaryPrimitives.WriteUInt64LittleEndian(
                buffer.AsSpan(entryOffset + 16, 8), pathLength == 0 ? 0ul : cursor);
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(entryOffset + 24, 2), (ushort)pathLength);

            // An empty path writes no bytes and leaves the cursor unchanged, so the next process's
            // path starts where the previous non-empty one ended.
            if (pathLength > 0)
            {
                Encoding.Unicode.GetBytes(
                    process.DevicePath, buffer.AsSpan(dataOffset + (int)cursor, pathLength));
                cursor += (ulong)pathLength;
            }
        }
        return buffer;
    }

    // ---- ST_EVENT: driver → service asynchronous notifications ----

    private const int EventHeaderSize = 16;

    /// <summary>
    /// The header carries a 32-bit event id at 0 and a 64-bit payload length at 8; bytes 4–7 are
    /// not read. The result is null for a short buffer, for a payload running past the buffer, for
    /// an unrecognised id, or for a payload too short for its kind.
    /// </summary>
    public static SplitTunnelEvent? DeserializeEvent(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < EventHeaderSize)
        {
            return null;
        }

        var id = (SplitTunnelEventId)BinaryPrimitives.ReadUInt32LittleEndian(buffer[..4]);
        var payloadLength = (int)BinaryPrimitives.ReadUInt64LittleEndian(buffer.Slice(8, 8));
        // The < 0 test rejects lengths that the cast to int makes negative.
        if (payloadLength < 0 || EventHeaderSize + payloadLength > buffer.Length)
        {
            return null;
        }
        var payload = buffer.Slice(EventHeaderSize, payloadLength);

        // When a when-guard fails, control reaches default, so a truncated known event yields null
        // just as an unknown id does. Paired labels share one body because both events use the
        // same layout.
        switch (id)
        {
            case SplitTunnelEventId.StartSplittingProcess when payload.Length >= 16:
            case SplitTunnelEventId.StopSplittingProcess when payload.Length >= 16:
                {
                    // Start/stop layout: 64-bit process id (kept as its low 32 bits), 32-bit
                    // reason at 8, 16-bit image-name length at 12, and name bytes from 14.
                    var processId = (uint)BinaryPrimitives.ReadUInt64LittleEndian(payload[..8]);
                    var reason = (SplitTunnelReason)BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8, 4));
                    return new SplitTunnelEvent(id, processId, reason, ReadInlineString(payload, 12, 14), 0);
                }
            case SplitTunnelEventId.ErrorStartSplittingProcess when payload.Length >= 12:
            case SplitTunnelEventId.ErrorStopSplittingProcess when payload.Length >= 12:
                {
                    // Error start/stop layout: process id at 0, name length at 8, and name bytes
                    // from 10. No reason is carried, so the default value is used.
                    var processId = (uint)BinaryPrimitives.ReadUInt64LittleEndian(payload[..8]);
                    return new SplitTunnelEvent(id, processId, default, ReadInlineString(payload, 8, 10), 0);
                }
            case SplitTunnelEventId.ErrorMessage when payload.Length >= 8:
                {
                    // Error-message layout: 32-bit status at 0, text length at 4, and text bytes
                    // from 6.
                    var status = BinaryPrimitives.ReadInt32LittleEndian(payload[..4]);
                    return new SplitTunnelEvent(id, 0, default, ReadInlineString(payload, 4, 6), status);
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// The length field is a byte count read at lengthOffset, and the text starts at dataOffset. A
    /// zero length, or text that would run past the payload, gives an empty string instead of
    /// throwing. For example, length 20 at data offset 14 needs a payload of at least 34 bytes.
    /// </summary>
    private static string ReadInlineString(ReadOnlySpan<byte> payload, int lengthOffset, int dataOffset)
    {
        var length = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(lengthOffset, 2));
        if (length <= 0 || dataOffset + length > payload.Length)
        {
            return string.Empty;
        }
        return Encoding.Unicode.GetString(payload.Slice(dataOffset, length));
    }
}

public record SplitTunnelStatus(bool Available, bool Loaded, bool Engaged, int AppCount, string? Error);

/// <summary>
/// A null member corresponds to an all-zero block in the ST_IP_ADDRESSES buffer.
/// </summary>
public record SplitTunnelAddresses(IPAddress? TunnelV4, IPAddress? InternetV4, IPAddress? TunnelV6, IPAddress? InternetV6);

/// <summary>
/// Fields that an event kind does not carry are left as 0, default or empty. For example,
/// ErrorMessage events have ProcessId 0, and only ErrorMessage sets Status.
/// </summary>
public record SplitTunnelEvent(SplitTunnelEventId Id, uint ProcessId, SplitTunnelReason Reason, string ImageName, int Status);
