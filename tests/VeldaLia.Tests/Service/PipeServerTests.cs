using System.IO.Pipes;
using VeldaLia.Core.Ipc;
using VeldaLia.Services;
using Xunit;

namespace VeldaLia.Tests.Service;

/// <summary>The service's start serving the pipe, answered through the client's own controller.</summary>
[Collection("pipe")]
public sealed class PipeServerTests : IDisposable
{
    private readonly ServiceHost _host = new();
    private readonly IpcTunnelController _client = new();

    public PipeServerTests() => _host.Start();

    public void Dispose()
    {
        _client.Dispose();
        _host.Stop();
    }

    [Fact]
    public async Task GetStatusWithNoTunnelAnswersNotRunning()
    {
        var status = await _client.GetStatusAsync();
        // A second client connection is served as well.
        await _client.GetStatusAsync();

        Assert.False(status.IsRunning);
        Assert.Null(status.TunnelAddress);
        Assert.Null(status.SessionEndedReason);
        Assert.False(_client.IsRunning);
    }

    [Fact]
    public async Task ASwitchGuardWithNoEndpointsAndNothingHeldGetsTheServicesError()
    {
        var ex = await Assert.ThrowsAsync<TunnelException>(() => _client.ArmSwitchGuardAsync(null!, null!, false));
        Assert.Equal("No server endpoint to guard the switch with.", ex.Message);
    }

    [Fact]
    public async Task AnOpNeedingATunnelWhenThereIsNoneGetsTheServicesError()
    {
        // The controller returns no error for this op, so the reply is read off the pipe itself.
        await using var pipe = new NamedPipeClientStream(".", "VeldaLia", PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        await IpcProtocol.WriteMessageAsync(pipe, new IpcRequest { Op = IpcOp.GetHandshakeAge }, CancellationToken.None);
        var reply = await IpcProtocol.ReadMessageAsync<IpcResponse>(pipe, CancellationToken.None);

        Assert.False(reply!.Ok);
        Assert.Equal("The VPN is not connected.", reply.Error);
        Assert.NotNull(reply.Status);
    }
}
