using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using VeldaLia.Core.Ipc;

namespace VeldaLia.Services;

[SupportedOSPlatform("windows")]
public sealed class IpcTunnelController : ITunnelController, IDisposable {
    /// <summary>
    /// Time allowed to reach the pipe server; exceeding it throws TimeoutException, reported as the
    /// service being absent or stopped.
    /// </summary>
    private const int ConnectTimeoutMs = 5000;
    /// <summary>
    /// Whole-exchange limits: connect gets 60 s and every other operation 20 s; exceeding them
    /// gives the did-not-respond error.
    /// </summary>
    private const int ConnectOpTimeoutMs = 60000;
    private const int QuickOpTimeoutMs = 20000;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _teardownGate = new(1, 1);
    private IpcStatus _status = new();
    private bool _padding;
    private bool _obfuscation;
    private bool _allowLan;
    private List<string> _splitTunnelApps = new();
    /// <summary>
    /// Only while this is true can a stopped status count as an unexpected death.
    /// </summary>
    private bool _believeConnected;
    /// <summary>
    /// Set by teardown calls so that status replies during or after a stop do not re-arm the death
    /// check; StartAsync clears it.
    /// </summary>
    private volatile bool _suppressDeathMonitoring;
    /// <summary>
    /// Pairs previous and next status atomically, so replies finishing at once on the two gates
    /// cannot both see one transition.
    /// </summary>
    private readonly object _statusSync = new();

    public event Action? TunnelDied;

    public bool IsRunning => _status.IsRunning;
    public bool KillSwitchActive => _status.KillSwitchActive;
    public string? TunnelAddress => _status.TunnelAddress;
    public int? LastHandshakeLatencyMs => _status.LatencyMs;

    public bool ObfuscationEnabled { get => _obfuscation; set => _obfuscation = value; }
    public bool TrafficPaddingEnabled { get => _padding; set => _padding = value; }
    public bool AllowLanAccess { get => _allowLan; set => _allowLan = value; }
    public string? ConnectionId { get; set; }
    public string? ControlToken { get; set; }
    public string? SessionEndedReason => _status.SessionEndedReason;
    public bool SessionEndedByAnotherDevice => _status.SessionEndedByAnotherDevice;

    public IReadOnlyList<string> SplitTunnelApps
    {
        get => _splitTunnelApps;
        // Stores a copy, so later edits to the caller's list are not sent; null becomes an empty
        // list.
        set => _splitTunnelApps = value?.ToList() ?? new List<string>();
    }

    public bool SplitTunnelAppsEnabled { get; set; }

    public async Task SetSplitTunnelAppsAsync(IReadOnlyList<string> apps, bool enabled)
    {
        // Stored before the request, so the next StartAsync sends these values whatever the
        // service answers here.
        SplitTunnelApps = apps;
        SplitTunnelAppsEnabled = enabled;
        var res = await SendAsync(new IpcRequest
        {
            Op = IpcOp.SetSplitTunnelApps,
            SplitTunnelApps = _splitTunnelApps,
            SplitTunnelAppsEnabled = enabled
        }, _gate, QuickOpTimeoutMs).ConfigureAwait(false);
        if (!res.Ok) throw new TunnelException(res.Error ?? "Split tunnel could not be applied.");
    }

    public async Task StartAsync(string wgConfig, string? wgEndpoint = null,
        bool killSwitch = false, string? obfuscationEndpoint = null,
        bool holdKillSwitchOnFailure = false,
        string? obfuscationSni = null)
    {
        _suppressDeathMonitoring = false;
        var res = await SendAsync(new IpcRequest
        {
            Op = IpcOp.Connect,
            WgConfig = wgConfig,
            WgEndpoint = wgEndpoint,
            KillSwitch = killSwitch,
            ObfuscationEndpoint = obfuscationEndpoint,
            ObfuscationSni = obfuscationSni,
            HoldKillSwitchOnFailure = holdKillSwitchOnFailure,
            ObfuscationEnabled = _obfuscation,
            TrafficPaddingEnabled = _padding,
            AllowLan = _allowLan,
            SplitTunnelApps = _splitTunnelApps,
            SplitTunnelAppsEnabled = SplitTunnelAppsEnabled,
            ConnectionId = ConnectionId,
            ControlToken = ControlToken
        }, _gate, ConnectOpTimeoutMs).ConfigureAwait(false);
        if (!res.Ok)
        {
            throw new TunnelException(res.Error ?? "Connect failed.");
        }

        // If Stop or CancelConnect ran during the connect, the suppress flag is set and the tunnel
        // is not treated as connected.
        _believeConnected = !_suppressDeathMonitoring;
    }

    public async Task StopAsync(bool releaseKillSwitch = true)
    {
        // Set before taking the gate, so a connect still in flight sees them when it returns.
        _suppressDeathMonitoring = true;
        _believeConnected = false;
        await SendAsync(new IpcRequest
        {
            Op = IpcOp.Disconnect,
            ReleaseKillSwitch = releaseKillSwitch
        }, _teardownGate, QuickOpTimeoutMs).ConfigureAwait(false);
    }

    public Task CancelConnectAsync()
    {
        _suppressDeathMonitoring = true;
        _believeConnected = false;
        // The teardown gate lets this reach the service while StartAsync holds the main gate for
        // up to 60 s.
        return SendAsync(new IpcRequest { Op = IpcOp.CancelConnect },
            _teardownGate, QuickOpTimeoutMs);
    }

    /// <summary>
    /// Keep a moving server switch inside the tunnel while the old session
    /// tears down and the new one comes up.
    /// </summary>
    public async Task ArmSwitchGuardAsync(string newServerEndpoint,
        string obfuscationEndpoint, bool allowLan)
    {
        var res = await SendAsync(new IpcRequest
        {
            Op = IpcOp.ArmSwitchGuard,
            WgEndpoint = newServerEndpoint,
            ObfuscationEndpoint = obfuscationEndpoint,
            AllowLan = allowLan
        }, _gate, QuickOpTimeoutMs).ConfigureAwait(false);
        if (!res.Ok)
        {
            throw new TunnelException(
                res.Error ?? "The VPN service could not block the switch gap.");
        }
    }

    public Task DisableKillSwitch() =>
        SendAsync(new IpcRequest { Op = IpcOp.DisableKillSwitch },
            _teardownGate, QuickOpTimeoutMs);

    public Task MeasureLatencyAsync() =>
        SendAsync(new IpcRequest { Op = IpcOp.MeasureLatency }, _gate, QuickOpTimeoutMs);

    public async Task<int?> GetNewestHandshakeAgeSecondsAsync()
    {
        var res = await SendAsync(new IpcRequest { Op = IpcOp.GetHandshakeAge },
            _gate, QuickOpTimeoutMs).ConfigureAwait(false);
        return res.HandshakeAgeSeconds;
    }

    public async Task<IpcStatus> GetStatusAsync()
    {
        var res = await SendAsync(new IpcRequest { Op = IpcOp.GetStatus },
            _gate, QuickOpTimeoutMs).ConfigureAwait(false);
        // Falls back to the cached status when the reply has none.
        return res.Status ?? _status;
    }

    public Task RestartObfuscationAsync() =>
        SendAsync(new IpcRequest { Op = IpcOp.RestartObfuscation },
            _gate, QuickOpTimeoutMs);

    private async Task<IpcResponse> SendAsync(IpcRequest req, SemaphoreSlim gate, int timeoutMs)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // One token covers connect, write and read together.
            using var cts = new CancellationTokenSource(timeoutMs);
            await using var pipe = new NamedPipeClientStream(".", "VeldaLia",
                PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs, cts.Token).ConfigureAwait(false);
            await IpcProtocol.WriteMessageAsync(pipe, req, cts.Token).ConfigureAwait(false);
            var res = await IpcProtocol.ReadMessageAsync<IpcResponse>(pipe, cts.Token)
                .ConfigureAwait(false) ?? IpcResponse.Fail("No response from service.");
            if (res.Status is not null) UpdateStatus(res.Status);
            return res;
        }
        catch (OperationCanceledException)
        {
            throw new TunnelException("The VPN service did not respond in time.");
        }
        catch (TimeoutException)
        {
            // The service state is queried only here, to choose between the not-installed and
            // not-running messages.
            throw new TunnelException(VpnServiceControl.Query() ==
                    VpnServiceState.NotInstalled
                ? "The VeldaLia service is not installed. Reinstall VeldaLia to repair it."
                : "The VeldaLia service is not running, so the tunnel cannot start.");
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// TunnelDied fires only on a running-to-stopped change while connected was believed. The flag
    /// is cleared first, under a lock that replies on both gates take, so it fires once, on
    /// whichever thread finished the pipe read.
    /// </summary>
    private void UpdateStatus(IpcStatus next)
    {
        bool died;
        lock (_statusSync)
        {
            var previous = _status;
            _status = next;

            // Any running status, not only the connect reply, marks the tunnel connected unless
            // teardown is under way.
            if (next.IsRunning && !_suppressDeathMonitoring)
            {
                _believeConnected = true;
            }

            // Example: believed connected, previous running and next stopped gives died; the flag
            // is cleared, so a second stopped reply finds previous not running and fires nothing.
            died = _believeConnected && previous.IsRunning && !next.IsRunning;
            if (died) _believeConnected = false;
        }
        // Raised outside the lock, so handlers do not run while holding it.
        if (died) TunnelDied?.Invoke();
    }

    public void Dispose()
    {
        _gate.Dispose();
        _teardownGate.Dispose();
    }
}
