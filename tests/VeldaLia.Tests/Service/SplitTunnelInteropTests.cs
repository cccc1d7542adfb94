using System.Buffers.Binary;
using System.Net;
using System.Text;
using VeldaLia.Services.SplitTunnel;
using Xunit;

namespace VeldaLia.Tests.Service;

public class SplitTunnelInteropTests
{
    [Fact]
    public void ConfigurationLaysOutItsTableAndRoundTrips()
    {
        var paths = new List<string> { new('a', 10), new('b', 20) };

        var buffer = SplitTunnelInterop.SerializeConfiguration(paths);

        Assert.Equal(108, buffer.Length);
        Assert.Equal(2ul, BinaryPrimitives.ReadUInt64LittleEndian(buffer));
        Assert.Equal(108ul, BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(8)));
        // Second entry: offset 20 into the string area, length 40 bytes.
        Assert.Equal(20ul, BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(32)));
        Assert.Equal(40, BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(40)));
        Assert.Equal(paths, SplitTunnelInterop.DeserializeConfiguration(buffer));
    }

    [Fact]
    public void AddressesRoundTripWithMissingOnesAsZero()
    {
        var addresses = new SplitTunnelAddresses(IPAddress.Parse("10.64.0.2"), null, null, IPAddress.Parse("2001:db8::7"));

        var buffer = SplitTunnelInterop.SerializeAddresses(addresses);

        Assert.Equal(SplitTunnelInterop.IpAddressesSize, buffer.Length);
        Assert.All(buffer[4..24], b => Assert.Equal(0, b));
        Assert.Equal(addresses, SplitTunnelInterop.DeserializeAddresses(buffer));
    }

    [Fact]
    public void AnAddressOfTheWrongFamilyIsRefused() =>
        Assert.Throws<ArgumentException>(() => SplitTunnelInterop.SerializeAddresses(
            new SplitTunnelAddresses(IPAddress.Parse("2001:db8::1"), null, null, null)));

    [Fact]
    public void ProcessTreeGivesAPathlessProcessNoOffset()
    {
        var buffer = SplitTunnelInterop.SerializeProcessTree(
            [new ProcessTreeEntry(4, 0, ""), new ProcessTreeEntry(1234, 4, @"\Device\X\a.exe")]);

        Assert.Equal(16 + 2 * 32 + 15 * 2, buffer.Length);
        Assert.Equal(0, BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(16 + 24)));
        Assert.Equal(1234ul, BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(48)));
        Assert.Equal(4ul, BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(56)));
        Assert.Equal(0ul, BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(64)));
        Assert.Equal(30, BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(72)));
        Assert.Equal(@"\Device\X\a.exe", Encoding.Unicode.GetString(buffer.AsSpan(80)));
        Assert.Throws<ArgumentException>(() => SplitTunnelInterop.SerializeProcessTree([]));
    }

    private static byte[] Event(SplitTunnelEventId id, byte[] payload)
    {
        var buffer = new byte[16 + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)id);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(8), (ulong)payload.Length);
        payload.CopyTo(buffer, 16);
        return buffer;
    }

    [Fact]
    public void EventsAreReadByTheirKind()
    {
        var image = Encoding.Unicode.GetBytes(@"\Device\X\a.exe");
        var start = new byte[14 + image.Length];
        BinaryPrimitives.WriteUInt64LittleEndian(start, 0x1_0000_0042);
        BinaryPrimitives.WriteUInt32LittleEndian(start.AsSpan(8), (uint)SplitTunnelReason.ByConfig);
        BinaryPrimitives.WriteUInt16LittleEndian(start.AsSpan(12), (ushort)image.Length);
        image.CopyTo(start, 14);
        var error = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(error, unchecked((int)0xC0000001));

        Assert.Equal(new SplitTunnelEvent(SplitTunnelEventId.StartSplittingProcess, 0x42, SplitTunnelReason.ByConfig, @"\Device\X\a.exe", 0),
            SplitTunnelInterop.DeserializeEvent(Event(SplitTunnelEventId.StartSplittingProcess, start)));
        Assert.Equal(new SplitTunnelEvent(SplitTunnelEventId.ErrorMessage, 0, default, "", unchecked((int)0xC0000001)),
            SplitTunnelInterop.DeserializeEvent(Event(SplitTunnelEventId.ErrorMessage, error)));
        // Too short for its kind, and a length past the buffer.
        Assert.Null(SplitTunnelInterop.DeserializeEvent(Event(SplitTunnelEventId.StopSplittingProcess, new byte[10])));
        var truncated = Event(SplitTunnelEventId.ErrorMessage, error)[..20];
        Assert.Null(SplitTunnelInterop.DeserializeEvent(truncated));
    }
}
