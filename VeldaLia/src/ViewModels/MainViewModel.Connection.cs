using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using VeldaLia.Core;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

/// <summary>
/// The connect engine: asking the API for a connection, starting the tunnel through the service,
/// keeping the session (status, latency, heartbeat, handshake watchdog) and releasing it.
/// </summary>
public partial class MainViewModel
{
    /// <summary>WireGuard re-handshakes every two minutes; one older than this means a dead path.</summary>
    private const int StaleHandshakeSeconds = 180;
    /// <summary>Stale watchdog checks in a row before the tunnel is rebuilt.</summary>
    private const int WatchdogStallLimit = 2;
    /// <summary>Latency ticks (10 s each) between two heartbeats.</summary>
    private const int HeartbeatEveryTicks = 6;

    private DispatcherTimer? _latencyTimer;
    private int _latencyTicks;
    private bool _latencyTickBusy;
    private int _statsTicks;
    private DateTime _connectedAt;
    /// <summary>The tunnel adapter's last counter reading, for the next tick's speeds.</summary>
    private (long Received, long Sent, DateTime At)? _lastTransfer;

    [RelayCommand]
    private async Task ConnectAsync()
    {
        if (VpnStatus != VpnStatus.Disconnected || IsConnectionBusy) return;
        // An explicit connect owns the connection from here: pending recoveries stand down.
        InvalidateRecovery();
        CancelAutoReconnect();
        await StartConnectionAsync(previousServer: SelectedServer);
    }

    /// <summary>
    /// Ends the session: a pending connect is cancelled, a live tunnel is stopped and its server
    /// session released, and a kill switch still holding traffic is let go. An error set by the
    /// caller (a refused heartbeat) is left showing.
    /// </summary>
    [RelayCommand]
    private async Task DisconnectAsync()
    {
        InvalidateRecovery();
        CancelAutoReconnect();
        if (VpnStatus == VpnStatus.Connecting)
        {
            await CancelConnectAsync();
            return;
        }
        if (VpnStatus == VpnStatus.Disconnecting) return;
        if (VpnStatus == VpnStatus.Disconnected && !KillSwitchActive && !_tunnel.KillSwitchActive) return;

        VpnStatus = VpnStatus.Disconnecting;
        StopLatencyTimer();
        try
        {
            await ReleaseServerConnectionAsync("disconnect", releaseKillSwitch: true);
        }
        finally
        {
            ConnectedServer = null;
            MultiHopInfo = null;
            NeedsReconnect = false;
            IsStealthHolding = false;
            _appliedTunnelSettings = null;
            Protocol = null;
            TunnelIP = EgressIP = Latency = null;
            KillSwitchActive = _tunnel.KillSwitchActive;
            VpnStatus = VpnStatus.Disconnected;
        }
    }

    /// <summary>
    /// One connect attempt. <paramref name="silent"/> is a recovery: no paywall, no error of its
    /// own. <paramref name="serverOverride"/> replaces the selection. A switch
    /// (<paramref name="switching"/>) keeps the outgoing tunnel's traffic behind the switch guard
    /// unless <paramref name="guardLost"/>, and retires <paramref name="retireSession"/>'s server
    /// session once the new one is settled. On failure an automatic pick falls back to
    /// <paramref name="previousServer"/> when <paramref name="clearAutoSelected"/>.
    /// </summary>
    private async Task StartConnectionAsync(bool silent = false, bool clearAutoSelected = true,
        ServerInfo? previousServer = null, ServerInfo? serverOverride = null, bool guardLost = false,
        bool switching = false, ServerInfo? retireSession = null)
    {
        if (_disposed || !IsLoggedIn || IsEndingSession) return;

        // The rules below read the tier from the account, billing and the server list, so a
        // connect right after start waits for them. The list also holds the server: the tunnel's
        // only hop, or the circuit's entry.
        if (!IsAccountLoaded) await Task.WhenAll(LoadAccountAsync(), LoadBillingAsync());
        if (Servers.Count == 0) await LoadServersAsync();

        // Paid access: a loaded account with neither a plan nor the free tier goes to the paywall.
        if (IsAccountLoaded && !IsSubscriptionActive && !IsFreeTier)
        {
            if (!silent) ActiveView = "Paywall";
            return;
        }
        var freeOnly = IsFreeTier && !IsSubscriptionActive;
        var multiHop = MultiHopEnabled && MultiHopFeatureEnabled;
        if (multiHop && freeOnly)
        {
            // Multi-hop cannot be used on free: as on entering the free tier, it is switched off.
            MultiHopEnabled = false;
            if (!silent) ShowUpsell(UpsellPrompt.LockedMultiHop);
            return;
        }

        if (multiHop && (string.IsNullOrEmpty(ExitCountry) || !AvailableExitCountries.Contains(ExitCountry)))
        {
            if (!silent) MultiHopError = "Choose an available exit location before connecting.";
            return;
        }
        // An automatic selection (quick connect) is made afresh; a manual one is kept.
        var server = serverOverride ?? (IsAutoSelectedServer ? null : SelectedServer);
        if (server is null)
        {
            // No pick: the fastest server the tier may use.
            server = FastestServer();
            if (freeOnly && server is { Free: false })
                server = Servers.Where(s => s.Online && s.Free)
                    .OrderBy(s => s.LatencyMs ?? int.MaxValue).ThenBy(s => s.Load).FirstOrDefault();
            if (server is null)
            {
                if (!silent) Error = "No servers available";
                return;
            }
            IsAutoSelectedServer = true;
            SelectedServer = server;
        }
        // Locked locations: a free account is offered the upgrade instead of a paid server.
        if (freeOnly && !server.Free)
        {
            if (!silent) ShowUpsell(UpsellPrompt.LockedLocation(server.City));
            return;
        }

        var cts = new CancellationTokenSource();
        var operation = new ConnectionOperation(cts, Interlocked.Increment(ref _connectionGeneration));
        _connectCts = cts;
        var attempt = RunConnectionAsync(operation, server, multiHop, silent, clearAutoSelected, previousServer,
            guardLost, switching, retireSession);
        _connectTask = attempt;
        try
        {
            await attempt;
        }
        finally
        {
            if (ReferenceEquals(_connectCts, cts)) _connectCts = null;
            cts.Dispose();
        }
    }

    private async Task RunConnectionAsync(ConnectionOperation operation, ServerInfo server, bool multiHop,
        bool silent, bool clearAutoSelected, ServerInfo? previousServer, bool guardLost, bool switching,
        ServerInfo? retireSession)
    {
        var outgoingConnectionId = switching ? _currentConnectionId : null;
        string? newConnectionId = null;
        var settled = false;
        _connectingServer = server;
        _switchInFlight = switching;
        IsReestablishing = silent;
        if (!silent) Error = null;
        MultiHopError = null;
        StopLatencyTimer();
        VpnStatus = VpnStatus.Connecting;
        try
        {
            ConnectErrors.ThrowIfOffline();
            var publicKey = _tokens.ActivePublicKey;
            ConnectResponse response;
            MultiHopResponse? circuit = null;
            if (multiHop)
            {
                circuit = await _api.ConnectMultiHopAsync(
                    new MultiHopRequest(server.Id, publicKey, ExitCountry, SelectedExitServer?.Id), operation.cts.Token);
                response = circuit;
            }
            else
            {
                response = await _api.ConnectAsync(new ConnectRequest(server.Id, publicKey), operation.cts.Token);
            }
            newConnectionId = response.ConnectionId;
            // From here the server holds a session for this PC: a cancel releases it by this id.
            // A switch keeps the outgoing id until the outgoing tunnel is down.
            if (outgoingConnectionId is null) _currentConnectionId = newConnectionId;
            if (!ConnectionCanStillMutate(ref operation))
            {
                if (outgoingConnectionId is not null) await ReleaseSessionAsync(newConnectionId, "abandoned switch");
                return;
            }

            // Split tunnelling is locked for the free tier, so a free-only account connects without it.
            var splitTunnelEnabled = SplitTunnelEnabled && !(IsFreeTier && !IsSubscriptionActive);
            var splitTunnel = new SplitTunnelOptions
            {
                Enabled = splitTunnelEnabled,
                Mode = SplitTunnelMode,
                Routes = SplitTunnelRoutes.ToList(),
            };
            var config = circuit is not null
                ? WireGuardConfig.MultiHop(_tokens.ActivePrivateKey, circuit, splitTunnel)
                : WireGuardConfig.SingleHop(_tokens.ActivePrivateKey, response, splitTunnel);
            var obfuscationEndpoint = ObfuscationEnabled && server.ObfuscationPort is { } port
                ? $"{ExtractHost(response.ServerEndpoint)}:{port}"
                : null;
            var appsEnabled = splitTunnelEnabled && SplitTunnelAppsEnabled && SplitTunnelAppsAvailable;
            _tunnel.ObfuscationEnabled = ObfuscationEnabled;
            _tunnel.TrafficPaddingEnabled = TrafficPaddingEnabled;
            _tunnel.AllowLanAccess = AllowLanAccess;
            _tunnel.SplitTunnelApps = appsEnabled ? SplitTunnelApps.ToList() : [];
            _tunnel.SplitTunnelAppsEnabled = appsEnabled;
            _tunnel.ConnectionId = response.ConnectionId;
            _tunnel.ControlToken = response.ControlToken;

            if (outgoingConnectionId is not null)
            {
                // The guard keeps traffic in the tunnel's firewall while the old tunnel goes down
                // and the new one comes up; without it the gap follows the kill switch setting.
                if (!guardLost)
                {
                    try { await _tunnel.ArmSwitchGuardAsync(response.ServerEndpoint, obfuscationEndpoint, AllowLanAccess); }
                    catch (Exception ex)
                    {
                        guardLost = true;
                        Logger.Warn($"Switch guard failed, switching unguarded: {ex.Message}");
                    }
                }
                await _tunnel.StopAsync(releaseKillSwitch: guardLost && !KillSwitchEnabled);
                _currentConnectionId = newConnectionId;
            }

            await _tunnel.StartAsync(config, response.ServerEndpoint, killSwitch: KillSwitchEnabled,
                obfuscationEndpoint: obfuscationEndpoint, holdKillSwitchOnFailure: KillSwitchEnabled);
            // A cancel or a newer attempt that arrived during the start owns the state now; the
            // cancel path reads the status left here and releases this session.
            if (!ConnectionCanStillMutate(ref operation)) return;

            settled = true;
            _connectingServer = null;
            _switchInFlight = false;
            IsReestablishing = false;
            _activeObfuscation = obfuscationEndpoint is not null;
            _activeTrafficPadding = TrafficPaddingEnabled;
            _activeDnsBlocking = DnsBlockingEnabled && !IsDnsBlockingOverridden;
            _tokens.ActiveDnsBlocking = _activeDnsBlocking;
            _tokens.ActiveObfuscation = _activeObfuscation;
            _tokens.ActiveTrafficPadding = _activeTrafficPadding;
            // A DNS-blocking save still in flight may not have reached the server this connect used.
            _dnsBlockingNotApplied = IsSavingDnsBlocking;
            _appliedTunnelSettings = TunnelSettingsKey();
            NeedsReconnect = false;
            _multiHopExitPin = multiHop ? SelectedExitServer : null;
            MultiHopInfo = circuit;
            TunnelIP = response.TunnelIp;
            EgressIP = multiHop ? null : server.PublicIp ?? ExtractHost(response.ServerEndpoint);
            PqEnabled = circuit?.PqEnabled ?? server.PqEnabled;
            PqSealed = _api.LastPskSealed;
            PqActive = _api.LastPskSealed;
            KillSwitchActive = _tunnel.KillSwitchActive;
            IsStealthHolding = false;
            ConnectedServer = server;
            VpnStatus = VpnStatus.Connected;
            Protocol = ComputeProtocolDisplay();
            StartLatencyTimer();
        }
        catch (OperationCanceledException) when (operation.cts.IsCancellationRequested)
        {
            // The cancel path owns the state and releases what this attempt set up.
        }
        catch (ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            if (!ConnectionCanStillMutate(ref operation)) return;
            Logger.Warn("Connect refused with 401, session revoked, forcing logout");
            settled = true;
            await HandleSessionRevokedCoreAsync(operation.cts);
            // A cleanup that could not reach the service leaves the attempt to end here.
            if (VpnStatus == VpnStatus.Connecting)
            {
                KillSwitchActive = _tunnel.KillSwitchActive;
                VpnStatus = VpnStatus.Disconnected;
            }
        }
        catch (Exception ex)
        {
            if (!ConnectionCanStillMutate(ref operation)) return;
            settled = true;
            Logger.Warn($"Connect failed: {ex.Message}");
            // The service holds the kill switch after a failed start when the user asked for it;
            // otherwise whatever the attempt set up is let go.
            try { await _tunnel.StopAsync(releaseKillSwitch: !KillSwitchEnabled); }
            catch (Exception stopEx) { Logger.Warn($"Tunnel stop after a failed connect failed: {stopEx.Message}"); }
            await ReleaseSessionAsync(newConnectionId, "failed connect");
            if (newConnectionId is not null && _currentConnectionId == newConnectionId) _currentConnectionId = null;
            if (switching)
            {
                // The outgoing tunnel was stopped or is about to be replaced: its session goes too.
                await ReleaseSessionAsync(outgoingConnectionId, "failed switch");
                _currentConnectionId = null;
                ConnectedServer = null;
                MultiHopInfo = null;
            }
            if (ex is ApiException { StatusCode: System.Net.HttpStatusCode.PaymentRequired or System.Net.HttpStatusCode.Forbidden })
                _ = LoadAccountAsync();
            if (!silent) Error = ConnectErrors.Friendly(ex);
            if (clearAutoSelected && IsAutoSelectedServer) SelectedServer = previousServer;
            KillSwitchActive = _tunnel.KillSwitchActive;
            VpnStatus = VpnStatus.Disconnected;
        }
        finally
        {
            // Only an attempt that settled or was cancelled hands the transition state back; a
            // newer attempt has set its own.
            if (settled || operation.cts.IsCancellationRequested)
            {
                _connectingServer = null;
                _switchInFlight = false;
                IsReestablishing = false;
                NotifyConnectionPresentation();
            }
        }

        // The outgoing session of a finished switch is retired only once the new one is up.
        if (settled && VpnStatus == VpnStatus.Connected && outgoingConnectionId is not null &&
            outgoingConnectionId != _currentConnectionId)
        {
            Logger.Info($"Retiring the session on {retireSession?.City ?? "the previous server"}");
            await ReleaseSessionAsync(outgoingConnectionId, "switch");
        }
    }

    /// <summary>Asks the API to drop one server session; a failure is only logged.</summary>
    private async Task ReleaseSessionAsync(string? connectionId, string reason)
    {
        if (string.IsNullOrEmpty(connectionId)) return;
        try { await _api.DisconnectAsync(connectionId); }
        catch (Exception ex) { Logger.Warn($"Releasing connection {connectionId} ({reason}) failed: {ex.Message}"); }
    }

    /// <summary>
    /// Stops the tunnel and releases its server session. The kill switch is released only when
    /// <paramref name="releaseKillSwitch"/> is true (callers pass
    /// !KillSwitchEnabled when a reconnect follows, so a chosen kill switch keeps holding).
    /// </summary>
    private async Task ReleaseServerConnectionAsync(string reason, bool releaseKillSwitch)
    {
        Logger.Info($"Releasing the server connection ({reason})");
        try { await _tunnel.StopAsync(releaseKillSwitch: releaseKillSwitch); }
        catch (Exception ex) { Logger.Warn($"Tunnel stop ({reason}) failed: {ex.Message}"); }
        KillSwitchActive = _tunnel.KillSwitchActive;
        var connectionId = _currentConnectionId;
        _currentConnectionId = null;
        await ReleaseSessionAsync(connectionId, reason);
    }

    /// <summary>After a cancelled connect: what the attempt set up is let go, as for any release.</summary>
    private Task ReleaseAfterCancelAsync() =>
        ReleaseServerConnectionAsync("cancel", releaseKillSwitch: !KillSwitchEnabled);

    /// <summary>Reads the kill switch back from the service; it may be called off the UI thread.</summary>
    private async Task RefreshKillSwitchStateAsync()
    {
        try
        {
            var status = await _tunnel.GetStatusAsync();
            OnUiThread(() => { if (!_disposed) KillSwitchActive = status.KillSwitchActive; });
        }
        catch (Exception ex)
        {
            Logger.Warn($"Kill switch state refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// What a network change means here: the offline flag, then, when idle and unblocked, the
    /// public address the network now shows; when the network returns to a kill switch that is
    /// holding traffic, a reconnect. A later refresh supersedes this one.
    /// </summary>
    private async Task RefreshObservedNetworkStateAsync(int generation, bool networkAvailable)
    {
        if (_disposed || generation != Volatile.Read(ref _networkGeneration)) return;
        var wasUnavailable = IsNetworkUnavailable;
        var offline = !networkAvailable || ConnectErrors.IsUnderlayOffline("VeldaLia");
        IsNetworkUnavailable = offline;
        if (offline)
        {
            _networkRecheck.Start();
            return;
        }
        // Latencies measured on the old network no longer hold.
        RefreshServerLatencies();

        if (VpnStatus == VpnStatus.Disconnected && !KillSwitchActive && !_tunnel.KillSwitchActive)
        {
            if (!IsLoggedIn) return;
            var target = new PublicIpSnapshotTarget(Volatile.Read(ref _dataGeneration),
                Interlocked.Increment(ref _publicIpRefreshGeneration), generation);
            try
            {
                var info = await _api.GetWhoAmIAsync();
                if (!PublicIpTargetStillOwned(ref target)) return;
                _originConfirmed = true;
                PublicIp = string.IsNullOrEmpty(info.Ip) ? null : info.Ip;
                SetOriginCountry(info.Country);
            }
            catch (Exception ex)
            {
                Logger.Info($"Public IP lookup after a network change failed: {ex.Message}");
            }
            return;
        }

        if (wasUnavailable && IsBlocked && IsLoggedIn && !IsConnectionBusy)
            await ReconnectAfterNetworkChangeAsync();
    }

    // ── Timers ──

    /// <summary>
    /// While connected: the connection's duration and the tunnel adapter's transfer figures every
    /// second, and every fifth second a status poll, whose reply is also how the controller sees a
    /// tunnel die.
    /// </summary>
    private void StartStatsTimer()
    {
        StopStatsTimer();
        _connectedAt = DateTime.UtcNow;
        _statsTicks = 0;
        var timer = new System.Timers.Timer(1000) { AutoReset = true };
        timer.Elapsed += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(OnStatsTick);
        _statsTimer = timer;
        timer.Start();
    }

    private void StopStatsTimer()
    {
        var timer = _statsTimer;
        _statsTimer = null;
        timer?.Stop();
        timer?.Dispose();
        ConnectionDuration = "";
        _lastTransfer = null;
        DownloadSpeed = UploadSpeed = TotalDownloaded = TotalUploaded = "";
    }

    /// <summary>The adapter is named after the tunnel; the first reading only sets the base.</summary>
    private void ShowTransfer()
    {
        if (TransferStats.Read("VeldaLia") is not { } now) return;
        var at = DateTime.UtcNow;
        if (_lastTransfer is { } last)
        {
            var seconds = (at - last.At).TotalSeconds;
            // Ticks queued behind a busy UI thread arrive together; they wait for a wider window.
            if (seconds < 0.5) return;
            (DownloadSpeed, TotalDownloaded) = TransferStats.Figures(last.Received, now.Received, seconds);
            (UploadSpeed, TotalUploaded) = TransferStats.Figures(last.Sent, now.Sent, seconds);
        }
        _lastTransfer = (now.Received, now.Sent, at);
    }

    private void OnStatsTick()
    {
        if (_disposed || _statsTimer is null || VpnStatus != VpnStatus.Connected) return;
        ConnectionDuration = (DateTime.UtcNow - _connectedAt).ToString(@"hh\:mm\:ss");
        ShowTransfer();
        if (++_statsTicks % 5 == 0) _ = PollTunnelStatusAsync();
    }

    private async Task PollTunnelStatusAsync()
    {
        try
        {
            var status = await _tunnel.GetStatusAsync();
            OnUiThread(() =>
            {
                if (_disposed || VpnStatus != VpnStatus.Connected) return;
                KillSwitchActive = status.KillSwitchActive;
                ReadSplitTunnelDriver(status);
                if (!string.IsNullOrEmpty(status.TunnelAddress)) TunnelIP ??= status.TunnelAddress;
            });
        }
        catch (Exception ex)
        {
            Logger.Warn($"Tunnel status poll failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Every ten seconds while connected: the tunnel's latency, the handshake watchdog, and every
    /// sixth tick the heartbeat.
    /// </summary>
    private void StartLatencyTimer()
    {
        StopLatencyTimer();
        _latencyTicks = 0;
        _watchdogStallCount = 0;
        _heartbeatNotFoundStreak = 0;
        _latencyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _latencyTimer.Tick += OnLatencyTick;
        _latencyTimer.Start();
    }

    private void StopLatencyTimer()
    {
        if (_latencyTimer is null) return;
        _latencyTimer.Stop();
        _latencyTimer.Tick -= OnLatencyTick;
        _latencyTimer = null;
    }

    private async void OnLatencyTick(object? sender, EventArgs e)
    {
        if (_latencyTickBusy || _disposed || VpnStatus != VpnStatus.Connected || IsConnectionBusy) return;
        _latencyTickBusy = true;
        var timer = _latencyTimer;
        try
        {
            await _tunnel.MeasureLatencyAsync();
            if (timer != _latencyTimer || VpnStatus != VpnStatus.Connected) return;
            Latency = _tunnel.LastHandshakeLatencyMs is { } ms ? $"{ms} ms" : null;

            await CheckHandshakeAsync();
            if (timer != _latencyTimer || VpnStatus != VpnStatus.Connected) return;
            if (++_latencyTicks % HeartbeatEveryTicks == 0) await SendHeartbeatAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn($"Connection check failed: {ex.Message}");
        }
        finally
        {
            _latencyTickBusy = false;
        }
    }

    /// <summary>
    /// The dead-tunnel watchdog. A stale handshake on a working network first rebinds the stealth
    /// transport when one is in use; stale again, the tunnel is rebuilt.
    /// </summary>
    private async Task CheckHandshakeAsync()
    {
        var age = await _tunnel.GetNewestHandshakeAgeSecondsAsync();
        if (VpnStatus != VpnStatus.Connected || IsConnectionBusy) return;
        if (age is not > StaleHandshakeSeconds)
        {
            _watchdogStallCount = 0;
            IsStealthHolding = false;
            return;
        }
        // An offline underlay holds traffic; that is the network's outage, not the tunnel's.
        if (IsNetworkUnavailable) return;
        _watchdogStallCount++;
        Logger.Warn($"Tunnel handshake is {age} s old (stall {_watchdogStallCount})");
        if (_activeObfuscation && _watchdogStallCount == 1)
        {
            IsStealthHolding = KillSwitchActive;
            await RebindStealthAsync();
            return;
        }
        if (_watchdogStallCount < WatchdogStallLimit) return;
        _watchdogStallCount = 0;
        await RecoverDeadTunnelAsync();
    }

    private async Task SendHeartbeatAsync()
    {
        var connectionId = _currentConnectionId;
        if (connectionId is null) return;
        int code;
        try { code = await _api.HeartbeatAsync(connectionId); }
        catch (Exception ex)
        {
            Logger.Warn($"Heartbeat failed: {ex.Message}");
            return;
        }
        // A heartbeat for a session that has since ended says nothing about the current one.
        if (connectionId != _currentConnectionId || VpnStatus != VpnStatus.Connected) return;
        await ApplyHeartbeatResultAsync(code);
    }
}
