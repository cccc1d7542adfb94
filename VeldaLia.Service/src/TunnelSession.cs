/*
 * Serialises the service's single tunnel session and routes each IPC request to its handler,
 * stamping every reply with a fresh status. Requests that change state run through Locked, which
 * holds the one-slot _gate. Connect waits on the same gate under its own cancellation source, so
 * CancelConnect can abort it while it waits or runs and then tear down under the gate. A connect
 * tears down the previous session, bumps _generation, and can start the stealth relay and point
 * the config at it. It then arms the kill switch, installs the tunnel, re-arms on the new adapter,
 * applies the split tunnel and starts the keepalive, whose callbacks read idle time and kill
 * switch state, revive the tunnel and end the session through EndSessionAsync.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using VeldaLia.Core.Ipc;
using VeldaLia.Services.SplitTunnel;

namespace VeldaLia.Services;

/// <summary>
/// Owns the one tunnel session of the service and carries out the client's requests: the stealth
/// relay, the kill switch and DNS guard, the WireGuard tunnel, the split tunnel and the session
/// keepalive. Requests that change the session run one at a time; every reply carries the status.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TunnelSession : IAsyncDisposable
{
    private const string TunnelAlias = TunnelProvider.TunnelName;

    /// <summary>The API the keepalive talks to: VELDALIA_API_URL, else the API's own address.</summary>
    public static string ApiBaseUrl =>
        Environment.GetEnvironmentVariable("VELDALIA_API_URL") is { Length: > 0 } url ? url : "https://api.vpn.example";

    /// <summary>
    /// The one gate every state-changing request takes; a SemaphoreSlim because handlers await
    /// while holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards only _connectSync's field _connectCts, so CancelConnect and DisposeAsync can reach a
    /// connect that is waiting for or holding _gate.
    /// </summary>
    private readonly object _connectSync = new();
    private readonly TunnelProvider _tunnel = new();
    private readonly SplitTunnelManager _splitTunnel = new();
    private readonly SessionKeepalive _keepalive = new(ApiBaseUrl);
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// TickCount64 of the latest request, read by the keepalive's UiSilence; Interlocked because
    /// requests and the keepalive read and write it from different threads.
    /// </summary>
    private long _lastRequestTicks = Environment.TickCount64;
    /// <summary>
    /// Counts connects; EndSessionAsync compares it under the gate, so an end that queued behind a
    /// newer connect leaves that connect's session alone.
    /// </summary>
    private int _generation;

    private bool _tunnelUp;
    private string? _config;
    private string? _serverEndpoint;
    private StealthRelay? _relay;
    private (string Url, string Sni, int WireGuardPort, int LocalPort)? _stealth;
    /// <summary>What the kill switch was last armed on; null once released.</summary>
    private (string Endpoint, string? ObfuscationEndpoint, bool AllowLan, IReadOnlyList<string> PermitApps)? _guard;
    /// <summary>
    /// API addresses resolved at connect and added to the kill switch's control-plane allowance on
    /// every arming.
    /// </summary>
    private IReadOnlyList<IPAddress> _apiAddresses = Array.Empty<IPAddress>();
    /// <summary>
    /// Last received-bytes count of the adapter, and below it when that count last changed, both
    /// for TunnelIdleSeconds; null makes the next reading restart the idle clock.
    /// </summary>
    private ulong? _lastReceived;
    private long _lastReceivedTicks;
    private int? _latencyMs;
    private string? _endedReason;
    private bool _endedByAnotherDevice;

    public TunnelSession()
    {
        // Silence since the last client request, e.g. TickCount64 95 000 with the last request
        // stamped at 35 000 gives 60 seconds.
        _keepalive.UiSilence = () => TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(ref _lastRequestTicks));
        _keepalive.KillSwitchArmed = IsKillSwitchArmed;
        _keepalive.TunnelIdleSeconds = _ => Task.FromResult(TunnelIdleSeconds());
        _keepalive.ReviveTunnel = ReviveTunnelAsync;
        _keepalive.SessionEnded += (owner, reason) => _ = EndSessionAsync(reason, _generation);
    }

    public async Task<IpcResponse> HandleAsync(IpcRequest request)
    {
        // Stamped before dispatch, so every request, even an unknown or failing one, counts as the
        // client being present.
        Interlocked.Exchange(ref _lastRequestTicks, Environment.TickCount64);
        IpcResponse response;
        try
        {
            // Connect and CancelConnect manage the gate themselves; MeasureLatency,
            // GetHandshakeAge and GetStatus run without it.
            response = request.Op switch
            {
                IpcOp.Connect => await ConnectAsync(request).ConfigureAwait(false),
                IpcOp.Disconnect => await Locked(() => TeardownLockedAsync(request.ReleaseKillSwitch)).ConfigureAwait(false),
                IpcOp.CancelConnect => await CancelConnectAsync(request.ReleaseKillSwitch).ConfigureAwait(false),
                IpcOp.ArmSwitchGuard => await Locked(() => ArmSwitchGuard(request)).ConfigureAwait(false),
                IpcOp.DisableKillSwitch => await Locked(ReleaseKillSwitch).ConfigureAwait(false),
                IpcOp.MeasureLatency => await MeasureLatencyAsync().ConfigureAwait(false),
                IpcOp.GetHandshakeAge => await GetHandshakeAgeAsync().ConfigureAwait(false),
                IpcOp.GetStatus => new IpcResponse { Ok = true },
                IpcOp.RestartObfuscation => await Locked(RestartRelayLockedAsync).ConfigureAwait(false),
                IpcOp.SetSplitTunnelApps => await Locked(() => SetSplitTunnelAppsLockedAsync(request)).ConfigureAwait(false),
                _ => IpcResponse.Fail($"Unknown request {request.Op}."),
            };
        }
        catch (Exception ex)
        {
            // Any handler failure becomes a failed reply carrying its message, so the client still
            // gets a reply with status.
            Logger.Error($"{request.Op} failed", ex);
            response = IpcResponse.Fail(ex.Message);
        }
        // Status is read after the handler, so the reply shows the state the handler left behind.
        response.Status = Status();
        return response;
    }

    public IpcStatus Status()
    {
        var split = _splitTunnel.Status;
        return new()
        {
            // The tunnel is running while its adapter is there; a tunnel that went away is reported down.
            IsRunning = _tunnelUp && InterfaceInfo.TryGetLuid(TunnelAlias, out _),
            KillSwitchActive = IsKillSwitchArmed(),
            TunnelAddress = _config is null ? null
                : Regex.Match(_config, @"^\s*Address\s*=\s*([^,/\s]+)", RegexOptions.Multiline) is { Success: true } m ? m.Groups[1].Value : null,
            LatencyMs = _latencyMs,
            SessionEndedReason = _endedReason,
            SessionEndedByAnotherDevice = _endedByAnotherDevice,
            SplitTunnelAvailable = split.Available,
            SplitTunnelLoaded = split.Loaded,
            SplitTunnelError = split.Error,
        };
    }

    // ------------------------------------------------------------------
    // Connect
    // ------------------------------------------------------------------

    private async Task<IpcResponse> ConnectAsync(IpcRequest req)
    {
        // The source is registered under _connectSync before the gate wait, so a CancelConnect
        // sent while this connect still queues behind another request cancels the wait.
        var cts = new CancellationTokenSource();
        lock (_connectSync)
        {
            // Only one connect may be pending; a second is refused, not queued.
            if (_connectCts is not null)
            {
                cts.Dispose();
                return IpcResponse.Fail("A connect is already in progress.");
            }
            _connectCts = cts;
        }
        try
        {
            // A cancel during this wait throws before the gate is taken, so no Release follows;
            // once the gate is taken, the inner finally releases it.
            await _gate.WaitAsync(cts.Token).ConfigureAwait(false);
            try { return await ConnectLockedAsync(req, cts.Token).ConfigureAwait(false); }
            finally { _gate.Release(); }
        }
        catch (OperationCanceledException) { return IpcResponse.Fail("Connect cancelled."); }
        finally
        {
            // Cleared under the lock before disposal, so a later Cancel under the same lock never
            // reaches the disposed source.
            lock (_connectSync) _connectCts = null;
            cts.Dispose();
        }
    }

    private async Task<IpcResponse> ConnectLockedAsync(IpcRequest req, CancellationToken ct)
    {
        // Refused before the teardown, so an empty request leaves the current session as it is.
        if (string.IsNullOrWhiteSpace(req.WgConfig))
            return IpcResponse.Fail("No tunnel configuration was sent.");
        // A connect replaces the session there was; a guard armed for it stays until re-armed below.
        await TeardownLockedAsync(releaseKillSwitch: false).ConfigureAwait(false);
        // Bumped only after the old session is gone, so an EndSessionAsync still waiting for the
        // gate with the old number returns without touching the new session.
        _generation++;
        _endedReason = null;
        _endedByAnotherDevice = false;
        var config = req.WgConfig;
        try
        {
            // An endpoint in the request wins over the config's Endpoint line; when neither
            // exists, the throw lands in the catch below, which tears down.
            _serverEndpoint = req.WgEndpoint ?? PeerEndpoint(config)
                ?? throw new TunnelException("The tunnel configuration names no server endpoint.");
            var stealth = req.ObfuscationEnabled && !string.IsNullOrEmpty(req.ObfuscationEndpoint);
            if (stealth)
            {
                var url = req.ObfuscationEndpoint!;
                // The WireGuard port is taken from the server endpoint, which must parse as
                // address and port; the relay's local port is a loopback UDP port free at this
                // moment.
                _stealth = (url, req.ObfuscationSni ?? HostOf(url), IPEndPoint.Parse(_serverEndpoint).Port, FreeLoopbackUdpPort());
                // The relay starts before the config is rewritten, since the rewrite needs its
                // LocalEndpoint; every Endpoint line then points at the relay.
                await RestartRelayLockedAsync(ct).ConfigureAwait(false);
                // The tunnel dials the relay, which carries its datagrams to the node.
                config = Regex.Replace(config, @"^(\s*Endpoint\s*=\s*).*$", "${1}" + _relay!.LocalEndpoint, RegexOptions.Multiline);
            }
            // With split tunnelling off the list is empty, which skips ApplyAsync below and
            // permits no apps in the guard.
            var apps = req.SplitTunnelAppsEnabled ? req.SplitTunnelApps : new List<string>();
            if (req.KillSwitch)
            {
                // Resolved before arming so the guard lets the client reach the API; a failed
                // lookup yields no addresses, and arming goes on.
                _apiAddresses = await ApiAddressesAsync(ct).ConfigureAwait(false);
                _guard = (_serverEndpoint, stealth ? req.ObfuscationEndpoint : null, req.AllowLan, apps);
                // This first arming comes before the tunnel install, so traffic is blocked while
                // the adapter does not exist yet.
                ArmKillSwitch();
            }

            // Up from the install's start, so a cancel or failure tears down what the install began.
            _tunnelUp = true;
            // StartAsync finishes an install it began even when cancelled and then throws;
            // _tunnelUp is already true, so the catch removes that tunnel.
            await _tunnel.StartAsync(config, ct).ConfigureAwait(false);
            _config = config;
            _lastReceived = null;
            // Armed again now that the adapter exists, so the tunnel's own traffic is permitted; a
            // switch guard covered only the switch, and goes when this connect asked for no kill switch.
            if (req.KillSwitch) ArmKillSwitch();
            else if (_guard is not null) ReleaseKillSwitch();
            // The DNS guard goes on only with the kill switch, and only when
            // KillSwitchWfp.NeedsDnsGuard says the config needs it.
            if (req.KillSwitch && KillSwitchWfp.NeedsDnsGuard(config)) KillSwitchWfp.EnableDnsGuard(TunnelAlias);
            // The split tunnel needs the server's literal address, the relay's in stealth; with a
            // host name it is skipped, and a failed apply is only logged, so the connect still
            // succeeds.
            if (apps.Count > 0 && HostIp(stealth ? req.ObfuscationEndpoint : _serverEndpoint) is { } serverIp
                && !await _splitTunnel.ApplyAsync(apps, TunnelAlias, serverIp, ct).ConfigureAwait(false))
                Logger.Warn("Split tunnel not applied: " + _splitTunnel.Status.Error);
            // The keepalive starts last, after every part of the session is in place; missing ids
            // are passed as empty strings.
            _keepalive.Start(req.ConnectionId ?? "", req.ControlToken ?? "");
            Logger.Info($"Connected (stealth={stealth}, killSwitch={req.KillSwitch}, splitApps={apps.Count})");
            return new IpcResponse { Ok = true };
        }
        catch (Exception ex)
        {
            Logger.Error("Connect failed", ex);
            // The tunnel's ring log is captured before the teardown below runs.
            TunnelRingLog.Capture(TunnelProvider.ConfigDirectory);
            // A cancelled connect leaves the kill switch to the CancelConnect that ended it.
            var release = !req.HoldKillSwitchOnFailure && ex is not OperationCanceledException;
            try { await TeardownLockedAsync(release).ConfigureAwait(false); }
            catch (Exception teardown) { Logger.Error("Teardown after the failed connect failed", teardown); }
            // A cancel is rethrown so ConnectAsync replies "Connect cancelled." instead of the
            // exception text.
            if (ex is OperationCanceledException) throw;
            return IpcResponse.Fail(ex.Message);
        }
    }

    private async Task<IpcResponse> CancelConnectAsync(bool releaseKillSwitch)
    {
        // Cancelling first makes a running connect unwind and release the gate; the teardown then
        // runs after it, with this request's kill switch choice.
        lock (_connectSync) _connectCts?.Cancel();
        return await Locked(() => TeardownLockedAsync(releaseKillSwitch)).ConfigureAwait(false);
    }

    /// <summary>Everything of the session goes; the kill switch and DNS guard only when released.</summary>
    private async Task<IpcResponse> TeardownLockedAsync(bool releaseKillSwitch)
    {
        // The keepalive is stopped before the relay, split tunnel and tunnel it watches are
        // removed.
        _keepalive.Stop();
        await _keepalive.TeardownAsync().ConfigureAwait(false);
        if (_relay is not null)
        {
            await _relay.DisposeAsync().ConfigureAwait(false);
            _relay = null;
        }
        await _splitTunnel.DisengageAsync().ConfigureAwait(false);
        // Cleared before StopAsync, so a failed removal is only logged and a second teardown does
        // not try the removal again.
        if (_tunnelUp)
        {
            _tunnelUp = false;
            try { await _tunnel.StopAsync().ConfigureAwait(false); }
            catch (TunnelException ex) { Logger.Warn("Tunnel removal failed: " + ex.Message); }
        }
        _config = null;
        _stealth = null;
        _latencyMs = null;
        // The kill switch is left as it is unless release is asked for, so a teardown between
        // sessions keeps traffic blocked.
        return releaseKillSwitch ? ReleaseKillSwitch() : new IpcResponse { Ok = true };
    }

    /// <summary>A session the keepalive ended (refusal, expiry, silence, dead tunnel) is torn down; the kill switch stays.</summary>
    private async Task EndSessionAsync(string reason, int generation)
    {
        Logger.Warn("Session ended: " + reason);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A newer connect has replaced the session this end was raised for, and that session
            // keeps running.
            if (generation != _generation) return;
            _endedReason = reason;
            // Set under the gate, so the reason and flag that Status reports belong to the session
            // torn down here.
            _endedByAnotherDevice = _keepalive.EndedByAnotherDevice;
            await TeardownLockedAsync(releaseKillSwitch: false).ConfigureAwait(false);
        }
        catch (Exception ex) { Logger.Error("Session teardown failed", ex); }
        finally { _gate.Release(); }
    }

    private async Task<bool> ReviveTunnelAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // False when there is nothing to rebuild: no tunnel, or a connect that has not stored
            // its config yet.
            if (!_tunnelUp || _config is null) return false;
            await _tunnel.StopAsync().ConfigureAwait(false);
            await _tunnel.StartAsync(_config, ct).ConfigureAwait(false);
            // Clearing the last reading restarts the idle clock for the recreated adapter.
            _lastReceived = null;
            // The guard is armed again for the recreated adapter, as after a connect.
            if (_guard is not null) ArmKillSwitch();
            Logger.Info("Tunnel rebuilt after it stopped carrying traffic");
            return true;
        }
        finally { _gate.Release(); }
    }

    // ------------------------------------------------------------------
    // Kill switch
    // ------------------------------------------------------------------

    private IpcResponse ArmSwitchGuard(IpcRequest req)
    {
        // With no endpoint the existing guard is reused: kept when armed, re-armed from _guard
        // when its filters are gone, refused when there is none.
        if (string.IsNullOrEmpty(req.WgEndpoint))
        {
            // Sent with no endpoints before a pending connect is cancelled: the guard stays on what it holds.
            if (IsKillSwitchArmed()) return new IpcResponse { Ok = true };
            if (_guard is null) return IpcResponse.Fail("No server endpoint to guard the switch with.");
        }
        else
            _guard = (req.WgEndpoint, req.ObfuscationEndpoint, req.AllowLan, _guard?.PermitApps ?? Array.Empty<string>());
        ArmKillSwitch();
        return new IpcResponse { Ok = true };
    }

    private void ArmKillSwitch()
    {
        // Callers arm only when _guard is set; the tuple is read once, so the guard built here
        // doesn't change with later updates to _guard.
        var guard = _guard!.Value;
        var controlPlane = _apiAddresses.ToList();
        // A relay given as a literal address is allowed too; a host name adds nothing.
        if (HostIp(guard.ObfuscationEndpoint) is { } relayIp) controlPlane.Add(relayIp);
        KillSwitchWfp.Enable(guard.Endpoint, TunnelAlias, controlPlane, guard.AllowLan, guard.PermitApps);
    }

    private IpcResponse ReleaseKillSwitch()
    {
        // Clearing _guard afterwards keeps revivals and split tunnel changes from arming the
        // switch again.
        KillSwitchWfp.DisableDnsGuard();
        KillSwitchWfp.Disable();
        _guard = null;
        return new IpcResponse { Ok = true };
    }

    private static bool IsKillSwitchArmed()
    {
        // A state that can't be read is reported as not armed, with a warning, so Status still
        // succeeds.
        try { return KillSwitchWfp.IsArmed(); }
        catch (Exception ex) { Logger.Warn("Kill switch state unknown: " + ex.Message); return false; }
    }

    /// <summary>The API's addresses, so the client can still reach it while the kill switch holds.</summary>
    private static async Task<IReadOnlyList<IPAddress>> ApiAddressesAsync(CancellationToken ct)
    {
        // Only lookup and URL errors give an empty list; a cancel propagates and aborts the
        // connect.
        try { return await Dns.GetHostAddressesAsync(new Uri(ApiBaseUrl).Host, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is SocketException or UriFormatException or ArgumentException)
        {
            Logger.Warn("API address lookup failed: " + ex.Message);
            return Array.Empty<IPAddress>();
        }
    }

    // ------------------------------------------------------------------
    // Requests on a running tunnel
    // ------------------------------------------------------------------

    private async Task<IpcResponse> MeasureLatencyAsync()
    {
        // Pings the server's literal address with a 2 000 ms timeout; a timeout or other
        // non-success clears the latency so no stale value remains.
        if (!_tunnelUp || HostIp(_serverEndpoint) is not { } server) return NotConnected();
        using var ping = new Ping();
        var reply = await ping.SendPingAsync(server, 2000).ConfigureAwait(false);
        _latencyMs = reply.Status == IPStatus.Success ? (int)reply.RoundtripTime : null;
        return new IpcResponse { Ok = true };
    }

    private async Task<IpcResponse> GetHandshakeAgeAsync()
    {
        if (!_tunnelUp) return NotConnected();
        // The age is in whole seconds, e.g. a handshake 95.7 s ago gives 95; no handshake yet
        // gives null.
        var handshake = await _tunnel.ReadLatestHandshakeAsync(CancellationToken.None).ConfigureAwait(false);
        return new IpcResponse
        {
            Ok = true,
            HandshakeAgeSeconds = handshake is { } at ? (int)(DateTimeOffset.UtcNow - at).TotalSeconds : null,
        };
    }

    private Task<IpcResponse> RestartRelayLockedAsync() => RestartRelayLockedAsync(CancellationToken.None);

    /// <summary>(Re)starts the stealth relay on the saved endpoint, SNI and local port.</summary>
    private async Task<IpcResponse> RestartRelayLockedAsync(CancellationToken ct)
    {
        if (_stealth is not { } s) return IpcResponse.Fail("Stealth is not active.");
        // The old relay is disposed before the new one starts, because both use the same local
        // port the config points at.
        if (_relay is not null) await _relay.DisposeAsync().ConfigureAwait(false);
        _relay = await StealthRelay.StartAsync(s.Url, s.WireGuardPort, s.Sni, s.LocalPort, ct).ConfigureAwait(false)
            ?? throw new TunnelException("The stealth relay could not reach the server.");
        return new IpcResponse { Ok = true };
    }

    private async Task<IpcResponse> SetSplitTunnelAppsLockedAsync(IpcRequest req)
    {
        var apps = req.SplitTunnelAppsEnabled ? req.SplitTunnelApps : new List<string>();
        // In stealth the relay URL stands in for the server endpoint as the excluded address, as
        // in ConnectAsync.
        if (!_tunnelUp || HostIp(_stealth?.Url ?? _serverEndpoint) is not { } serverIp)
        {
            // Nothing to exclude from without a tunnel; the next Connect carries the list.
            await _splitTunnel.DisengageAsync().ConfigureAwait(false);
            return new IpcResponse { Ok = true };
        }
        if (_guard is not null)
        {
            // The guard's permitted apps follow the new list, so excluded apps can leave outside
            // the tunnel while the kill switch holds.
            _guard = _guard.Value with { PermitApps = apps };
            ArmKillSwitch();
        }
        return await _splitTunnel.ApplyAsync(apps, TunnelAlias, serverIp).ConfigureAwait(false)
            ? new IpcResponse { Ok = true }
            : IpcResponse.Fail(_splitTunnel.Status.Error ?? "Split tunnel could not be applied.");
    }

    /// <summary>Seconds since the tunnel adapter's received-bytes counter last moved; null when unknown.</summary>
    private int? TunnelIdleSeconds()
    {
        // Null when the adapter is gone or its counter can't be read.
        if (!InterfaceInfo.TryGetLuid(TunnelAlias, out var luid) || InterfaceInfo.TryGetReceivedBytes(luid) is not { } received)
            return null;
        var now = Environment.TickCount64;
        // A first reading or a moved counter restarts the clock; e.g. a counter unchanged since it
        // moved at tick 10 000, read at 70 500, gives 60.
        if (received != _lastReceived)
        {
            _lastReceived = received;
            _lastReceivedTicks = now;
        }
        return (int)((now - _lastReceivedTicks) / 1000);
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private async Task<IpcResponse> Locked(Func<Task<IpcResponse>> op)
    {
        // Takes the gate without a token, so Disconnect and the other locked requests wait behind
        // a running connect unless CancelConnect ends it.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { return await op().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs a synchronous handler under the same gate.
    /// </summary>
    private Task<IpcResponse> Locked(Func<IpcResponse> op) => Locked(() => Task.FromResult(op()));

    private static IpcResponse NotConnected() => IpcResponse.Fail("The VPN is not connected.");

    private static string? PeerEndpoint(string config) =>
        Regex.Match(config, @"^\s*Endpoint\s*=\s*(\S+)", RegexOptions.Multiline) is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>
    /// Without a scheme the host is everything before the first colon, e.g. "relay.example:443"
    /// gives "relay.example".
    /// </summary>
    private static string HostOf(string url) => url.Contains("://") ? new Uri(url).Host : url.Split(':')[0];

    /// <summary>The address of "ip:port", "ip" or "scheme://ip:port/path"; null for names and nothing.</summary>
    internal static IPAddress? HostIp(string? endpoint)
    {
        if (string.IsNullOrEmpty(endpoint)) return null;
        // Brackets around an IPv6 host are removed; a URL that won't parse becomes an empty string
        // and so gives null.
        if (endpoint.Contains("://")) endpoint = Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ? uri.Host.Trim('[', ']') : "";
        return IPEndPoint.TryParse(endpoint, out var ep) ? ep.Address : null;
    }

    private static int FreeLoopbackUdpPort()
    {
        // Binding port 0 lets the OS choose a free port; the probe socket closes on return, and
        // the relay binds that port afresh.
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.LocalEndPoint!).Port;
    }

    /// <summary>Service stop: the session is released and its parts disposed; the kill switch goes with the process.</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling a running connect keeps the locked teardown below from waiting out a whole
        // connect.
        lock (_connectSync) _connectCts?.Cancel();
        await Locked(() => TeardownLockedAsync(releaseKillSwitch: false)).ConfigureAwait(false);
        _keepalive.Dispose();
        await _splitTunnel.DisposeAsync().ConfigureAwait(false);
        // The gate goes last, after the locked teardown has released it.
        _gate.Dispose();
    }
}
