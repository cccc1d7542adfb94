using System.Buffers.Binary;
using System.Text;
using VeldaLia.Services;
using Xunit;

namespace VeldaLia.Tests.Service;

/// <summary>In the pipe's collection: a connect that fails in the service under test captures to the same file.</summary>
[Collection("pipe")]
public sealed class TunnelRingLogTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ringlog-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string WriteRing(uint magic, params (int Slot, long Ns, string Text)[] lines)
    {
        var dir = _dir;
        var bytes = new byte[8 + 2048 * 520];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, magic);
        foreach (var (slot, ns, text) in lines)
        {
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(8 + slot * 520), ns);
            Encoding.UTF8.GetBytes(text).CopyTo(bytes, 8 + slot * 520 + 8);
        }
        File.WriteAllBytes(Path.Combine(dir, "log.bin"), bytes);
        return dir;
    }

    [Fact]
    public void CaptureWritesTheRingOldestFirst()
    {
        if (File.Exists(TunnelRingLog.DestinationPath)) File.Delete(TunnelRingLog.DestinationPath);
        var dir = WriteRing(0x0BAD_BABE,
            (0, 2_000_000_000_000_000_000, "newer"), (5, 1_000_000_123_456_789, "older"), (7, 0, "never written"));

        TunnelRingLog.Capture(dir);

        var lines = File.ReadAllLines(TunnelRingLog.DestinationPath);
        Assert.Equal(2, lines.Length);
        Assert.Equal("1970-01-12T13:46:40.1230000Z  older", lines[0]);
        Assert.EndsWith("  newer", lines[1]);
    }

    [Fact]
    public void ARingWithoutItsMagicLeavesNoCapture()
    {
        if (File.Exists(TunnelRingLog.DestinationPath)) File.Delete(TunnelRingLog.DestinationPath);

        TunnelRingLog.Capture(WriteRing(0x1234, (0, 1, "line")));

        Assert.False(File.Exists(TunnelRingLog.DestinationPath));
    }
}
