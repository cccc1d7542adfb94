/*
 * Checks the framed messages that IpcProtocol writes to and reads from a stream. Messages written
 * one after another come back in order with their fields. A stream that ends early, or that
 * announces too large a message, is not read as a message.
 */
using VeldaLia.Core.Ipc;
using Xunit;

namespace VeldaLia.Tests.Core;

public class IpcProtocolTests
{
    [Fact]
    public async Task RequestAndReplyRoundTrip()
    {
        using var stream = new MemoryStream();
        await IpcProtocol.WriteMessageAsync(stream, new IpcRequest
        {
            Op = IpcOp.Connect, WgConfig = "[Interface]", SplitTunnelApps = ["C:\\a.exe"], KillSwitch = true
        }, CancellationToken.None);
        await IpcProtocol.WriteMessageAsync(stream, new IpcResponse
        {
            Ok = true, Status = new IpcStatus { IsRunning = true, LatencyMs = 12 }, HandshakeAgeSeconds = 3
        }, CancellationToken.None);
        // Both messages share one stream, so reading them back checks that the first frame's
        // length stops the first read exactly at the second message.
        stream.Position = 0;

        var req = await IpcProtocol.ReadMessageAsync<IpcRequest>(stream, CancellationToken.None);
        var res = await IpcProtocol.ReadMessageAsync<IpcResponse>(stream, CancellationToken.None);

        Assert.Equal(IpcOp.Connect, req!.Op);
        Assert.Equal(["C:\\a.exe"], req.SplitTunnelApps);
        Assert.True(req.KillSwitch);
        Assert.True(res!.Status!.IsRunning);
        Assert.Equal(12, res.Status.LatencyMs);
        Assert.Equal(3, res.HandshakeAgeSeconds);
    }

    [Fact]
    public async Task ClosedOrOversizedStreamsAreNotMessages()
    {
        // In the first case the four-byte prefix announces more bytes than the single one that
        // follows, so the stream ends mid-message and null is returned. In the second case the
        // prefix announces a size the reader refuses with InvalidDataException.
        Assert.Null(await IpcProtocol.ReadMessageAsync<IpcRequest>(new MemoryStream([5, 0, 0, 0, 1]), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            IpcProtocol.ReadMessageAsync<IpcRequest>(new MemoryStream([0, 0, 0, 0x7f]), CancellationToken.None));
    }
}
