using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VeldaLia.Services;

/// <summary>
/// Raw byte counters + routing lookups through iphlpapi.
/// <para>
/// Reading <c>MIB_IF_ROW2.InOctets</c> returns the full 64-bit cumulative
/// counter of the adapter, so the figures don't wrap the way 32-bit counters do.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
internal static class InterfaceInfo
{
    /// <summary>
    /// ERROR_INSUFFICIENT_BUFFER, returned when the table grew between the size probe and the read.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    private const int IfMaxStringSize = 256;
    private const int IfMaxPhysAddressLength = 32;

    /// <summary>
    /// <c>MIB_IF_ROW2</c> from netioapi.h. Layout is load-bearing: every field
    /// before <c>InOctets</c> must match the native struct byte for byte, and
    /// <c>SizeConst</c> values are the native array lengths regardless of how
    /// many bytes are actually populated (Windows zero-fills). The trailing
    /// boolean block is a <c>UCHAR</c> bitfield, modelled as one flags byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    // ReSharper disable once InconsistentNaming
    private struct MibIfRow2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public Guid InterfaceGuid;
        /// <summary>
        /// 257 characters: IF_MAX_STRING_SIZE plus the terminator. Changing either SizeConst shifts
        /// every later field, and InOctets would then read the wrong bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = IfMaxStringSize + 1)]
        public string? Alias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = IfMaxStringSize + 1)]
        public string? Description;
        public uint PhysicalAddressLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = IfMaxPhysAddressLength)]
        public byte[]? PhysicalAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = IfMaxPhysAddressLength)]
        public byte[]? PermanentPhysicalAddress;
        public uint Mtu;
        public uint Type;
        public uint TunnelType;
        public uint MediaType;
        public uint PhysicalMediumType;
        public uint AccessType;
        public uint DirectionType;
        /// <summary>
        /// A single byte followed by a uint: sequential layout pads three bytes here, matching the
        /// native alignment before OperStatus.
        /// </summary>
        public byte InterfaceAndOperStatusFlags; // UCHAR w1:1; w2:1; ... packed into one byte
        public uint OperStatus;
        public uint AdminStatus;
        public uint MediaConnectState;
        public Guid NetworkGuid;
        public uint ConnectionType;
        public ulong TransmitLinkSpeed;
        public ulong ReceiveLinkSpeed;

        // NDIS_STATISTICS_VALUE == IF_COUNTED_LARGE_INTEGER (a 64-bit unnamed union).
        public ulong InOctets;              // 64-bit cumulative received byte count
        public ulong InUcastPkts;
        public ulong InNUcastPkts;
        public ulong InDiscards;
        public ulong InErrors;
        public ulong InUnknownProtos;
        public ulong InUcastOctets;
        public ulong InMulticastOctets;
        public ulong InBroadcastOctets;
        public ulong OutOctets;
        public ulong OutUcastPkts;
        public ulong OutNUcastPkts;
        public ulong OutDiscards;
        public ulong OutErrors;
        public ulong OutUcastOctets;
        public ulong OutMulticastOctets;
        public ulong OutBroadcastOctets;
        public ulong OutQLen;
    }

    /// <summary>
    /// <c>MIB_IPFORWARDROW</c> from iprtrmib.h, field for field. Only a few
    /// fields are read; the rest keep their byte offsets so
    /// <c>Marshal.SizeOf</c> steps through the native table.
    /// </summary>
    private struct MibIpForwardRow
    {
        public uint Dest;
        public uint Mask;
        public uint Policy;
        public uint NextHop;
        public uint IfIndex;
        public uint Type;
        public uint Proto;
        public uint Age;
        public uint NextHopAs;
        public uint Metric1;
        public uint Metric2;    // -1 marks an unused slot
        public uint Metric3;
        public uint Metric4;
        public uint Metric5;
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetIpForwardTable(nint table, ref int size, bool order);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int ConvertInterfaceLuidToIndex(
        ref ulong interfaceLuid,
        out uint interfaceIndex);

    [DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int ConvertInterfaceAliasToLuid(
        string interfaceAlias,
        out ulong interfaceLuid);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetIfEntry2(ref MibIfRow2 row);

    /// <summary>
    /// Resolves the tunnel adapter's LUID so later polls skip name resolution.
    /// Returns <c>false</c> when the adapter doesn't exist yet; callers retry.
    /// </summary>
    public static bool TryGetLuid(string? alias, out ulong luid)
    {
        luid = 0;
        if (string.IsNullOrEmpty(alias)) return false;
        return ConvertInterfaceAliasToLuid(alias, out luid) == 0;
    }

    /// <summary>
    /// Cumulative bytes received on the given adapter, or <c>null</c> if the
    /// query fails. Cheap enough to call on every heartbeat: no WMI, no
    /// intermediate <c>NetworkInterface[]</c> per poll.
    /// </summary>
    public static ulong? TryGetReceivedBytes(ulong luid)
    {
        // Only the LUID is set. GetIfEntry2 uses it to find the adapter and fills the rest of the
        // row.
        var row = new MibIfRow2 { InterfaceLuid = luid };
        return GetIfEntry2(ref row) == 0 ? row.InOctets : null;
    }

    /// <summary>
    /// Next-hop of the lowest-metric IPv4 default route on any interface except
    /// <paramref name="excludedAlias"/>, or <c>null</c>.
    /// </summary>
    public static IPAddress? DefaultGatewayExcept(string? excludedAlias)
    {
        // When the alias cannot be resolved, exclude stays 0. No real interface index is 0, so no
        // route is skipped.
        uint exclude = TryGetLuid(excludedAlias, out var luid)
                       && ConvertInterfaceLuidToIndex(ref luid, out var idx) == 0
            ? idx
            : 0;

        var size = 0;
        // The first call has a null buffer and only reports the required size in bytes.
        GetIpForwardTable(nint.Zero, ref size, false);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var rc = GetIpForwardTable(buffer, ref size, false);
                // The size has been updated in place, so the next attempt allocates the larger
                // buffer. After three growths the method gives up and returns null.
                if (rc == ErrorInsufficientBuffer) continue; // size grew; retry
                if (rc != 0) return null;
                return FindBestDefault(buffer, exclude);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        return null;
    }

    private static IPAddress? FindBestDefault(nint buffer, uint excludeIfIndex)
    {
        // The table begins with a DWORD entry count, and the rows follow at offset 4.
        var count = Marshal.ReadInt32(buffer);
        var rowSize = Marshal.SizeOf<MibIpForwardRow>();
        IPAddress? best = null;
        uint bestMetric = uint.MaxValue;

        for (var i = 0; i < count; i++)
        {
            // Rows are read at a fixed stride of SizeOf, 14 uints or 56 bytes. That is why every
            // native field is declared even where unused.
            var row = Marshal.PtrToStructure<MibIpForwardRow>(buffer + 4 + i * rowSize);
            if (row.Dest != 0 || row.Mask != 0) continue;          // default routes only
            if (row.NextHop == 0) continue;                        // on-link, not a gateway
            if (row.IfIndex == excludeIfIndex) continue;           // our own tunnel
            // A strict less-than keeps the first route found when metrics tie.
            if (row.Metric1 >= bestMetric) continue;

            // The forward table stores the address in network byte order in a uint.
            best = new IPAddress(row.NextHop);
            bestMetric = row.Metric1;
        }
        return best;
    }
}
