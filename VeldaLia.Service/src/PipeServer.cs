using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using VeldaLia.Core.Ipc;

namespace VeldaLia.Services;

/// <summary>
/// The control pipe "VeldaLia": each client connection brings one request and gets one reply.
/// Connections are served side by side, so a cancel reaches the session while a connect runs.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class PipeServer : IAsyncDisposable
{
    public const string PipeName = "VeldaLia";

    private readonly TunnelSession _session;
    private readonly CancellationTokenSource _cts = new();
    private Task _accepting = Task.CompletedTask;

    public PipeServer(TunnelSession session) => _session = session;

    public void Start() => _accepting = Task.Run(() => AcceptLoopAsync(_cts.Token));

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        var pipe = CreatePipe();
        while (!ct.IsCancellationRequested)
        {
            try { await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warn("Pipe accept failed: " + ex.Message);
                await pipe.DisposeAsync().ConfigureAwait(false);
                pipe = CreatePipe();
                continue;
            }
            catch (OperationCanceledException) { break; }
            // The next instance is there before this one is served and closed, so a client
            // connecting meanwhile always finds the pipe.
            var connected = pipe;
            pipe = CreatePipe();
            _ = Task.Run(() => ServeAsync(connected, ct));
        }
        await pipe.DisposeAsync().ConfigureAwait(false);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                var request = await IpcProtocol.ReadMessageAsync<IpcRequest>(pipe, ct).ConfigureAwait(false);
                if (request is null) return;
                var response = await _session.HandleAsync(request).ConfigureAwait(false);
                await IpcProtocol.WriteMessageAsync(pipe, response, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or OperationCanceledException)
            {
                Logger.Warn("Pipe request dropped: " + ex.Message);
            }
        }
    }

    private static NamedPipeServerStream CreatePipe() => OperatingSystem.IsWindows()
        ? CreateWindowsPipe()
        : new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// The service runs as SYSTEM, and a pipe's default ACL lets other users only read, so the
    /// signed-in users are granted read and write.
    /// </summary>
    private static NamedPipeServerStream CreateWindowsPipe()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync().ConfigureAwait(false);
        await _accepting.ConfigureAwait(false);
        _cts.Dispose();
    }
}
