/*
 * Handles a VPN session that breaks, the network events that follow, and the Devices screen. When
 * the tunnel dies, a free-tier session whose slot is gone is ended; a live session is rebuilt on
 * the same server, or a disconnected one goes through a backoff loop driven by ReconnectPolicy.
 * Address-change, power-resume and availability events rebind the stealth transport or
 * quick-connect. Each async path reads a generation counter before it awaits and checks it again
 * afterwards, so work that a newer user action has replaced stops quietly. The recovery and
 * auto-reconnect token sources are swapped atomically, and only the call that still holds its
 * source clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Web.WebView2.Wpf;
using VeldaLia.Core;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    /// <summary>
    /// A free-tier session whose slot was lost ends here with its reason shown; any other dead
    /// tunnel is rebuilt on the same server.
    /// </summary>
    private async Task RecoverDeadTunnelAsync()
    {
        if (await FreeSlotLostAsync())
        {
            return;
        }

        await ReconnectHoldingKillSwitchAsync();
    }

    /// <summary>
    /// Returns true only for a free-tier session with a connection id whose heartbeat reply yields
    /// a refusal reason while that id is still current. Returns false when the heartbeat call
    /// throws, so callers go on to reconnect instead of ending the session.
    /// </summary>
    private async Task<bool> FreeSlotLostAsync()
    {
        // The id is taken before any await, so the check before the reason is used can tell
        // whether another connection replaced it during the heartbeat.
        var cid = _currentConnectionId;
        if (!IsFreeTier || string.IsNullOrEmpty(cid))
        {
            return false;
        }

        string? reason;
        bool replaced;
        try
        {
            // Drop our own peer so the live session doesn't hold the one free slot while we check it.
            await _tunnel.StopAsync(releaseKillSwitch: !KillSwitchEnabled);
        }
        catch (Exception ex)
        {
            // A failed stop is only logged; the heartbeat check still runs.
            Logger.Warn($"Tunnel stop before the free-slot check failed: {ex.Message}");
        }

        try
        {
            var (status, body) = await _api.HeartbeatReplyAsync(cid);
            reason = HeartbeatRefusal.FreeSlotLost(status, body);
            // A device-replaced body counts only with status 402 or 403; any other status leaves
            // replaced false, even when a reason is found.
            replaced = status is 402 or 403 && HeartbeatRefusal.IsDeviceReplaced(body);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Free-slot check failed: {ex.Message}");
            // A heartbeat that cannot be made or read is treated as "slot not lost", so recovery
            // falls through to reconnecting.
            return false;
        }

        // A reply that arrives after a new connection took over belongs to the old session and is
        // discarded.
        if (reason is null || cid != _currentConnectionId)
        {
            return false;
        }

        Logger.Warn($"Free session ended ({reason}), not renegotiating");
        ShowSessionEnded(reason, replaced);
        return true;
    }

    /// <summary>
    /// A session that ended for a reason is not renegotiated: the reason shows, the tray says
    /// whether the kill switch still holds traffic, and a seat another device took offers the
    /// upgrade.
    /// </summary>
    private void ShowSessionEnded(string reason, bool replaced)
    {
        // With no connection id, a later FreeSlotLostAsync returns false at once.
        _currentConnectionId = null;
        StopStatsTimer();
        StopLatencyTimer();
        MultiHopInfo = null;
        // The value is read back from the tunnel rather than from the setting, so the tray text
        // matches whether traffic is really still blocked.
        KillSwitchActive = _tunnel.KillSwitchActive;
        Error = reason;
        VpnStatus = VpnStatus.Disconnected;
        if (KillSwitchActive)
            TunnelAlerts.Show(TunnelAlertKind.SessionEnded, "VeldaLia disconnected", reason, H.NotifyIcon.Core.NotificationIcon.Warning);
        else
            TunnelAlerts.Show(TunnelAlertKind.Unprotected, "VeldaLia is off", reason + " Your traffic is no longer protected.", H.NotifyIcon.Core.NotificationIcon.Warning);
        if (replaced)
        {
            ShowUpsell(UpsellPrompt.DeviceReplaced);
        }
    }

    /// <summary>
    /// Runs only while the status shows Connected and no recovery or session end is under way. It
    /// tears down the server connection, keeping the kill switch when it is enabled, waits delayMs
    /// if that is given, then silently starts a new connection to the same server.
    /// </summary>
    private async Task ReconnectHoldingKillSwitchAsync(int delayMs = 0)
    {
        if (VpnStatus != VpnStatus.Connected || IsRecovering || IsEndingSession)
        {
            return;
        }

        // The server in use is preferred; the selected one is the fallback when nothing is
        // connected.
        var server = ConnectedServer ?? SelectedServer;
        if (server is null)
        {
            return;
        }

        // Invalidation cancels any earlier recovery and bumps the generation first; the new value
        // is then captured, so only later bumps, such as from a user action, count as a takeover.
        InvalidateRecovery();
        var generation = Volatile.Read(ref _connectionGeneration);
        var cts = new CancellationTokenSource();
        try
        {
            // Publishing the source marks this call as the owner; InvalidateRecovery elsewhere
            // swaps it out and cancels it.
            _recoveryCts = cts;
            IsRecovering = true;
            try
            {
                StopLatencyTimer();
                await ReleaseServerConnectionAsync("reconnect", releaseKillSwitch: !KillSwitchEnabled);
                // Checked after every await, because the user may have disconnected, ended the
                // session or started another connection meanwhile.
                if (!StillOwnsReconnect())
                {
                    return;
                }

                if (delayMs > 0)
                {
                    await Task.Delay(delayMs, cts.Token);
                }

                if (!StillOwnsReconnect())
                {
                    return;
                }

                IsRecovering = false;
                await StartConnectionAsync(silent: true, clearAutoSelected: false, previousServer: null, serverOverride: server);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Cancelled by an explicit user action, which owns the UI state now.
            }
            finally
            {
                // Only the call that still owns the field resets it; a newer recovery that
                // replaced the source keeps its own token and IsRecovering flag.
                if (ReferenceEquals(_recoveryCts, cts))
                {
                    _recoveryCts = null;
                    IsRecovering = false;
                }
            }

            // All five conditions must hold: same source, not cancelled, status still Connected,
            // no session end, and no generation bump since this call started.
            bool StillOwnsReconnect() => ReferenceEquals(_recoveryCts, cts) &&
                                              !cts.IsCancellationRequested &&
                                              VpnStatus == VpnStatus.Connected &&
                                              !IsEndingSession &&
                                              generation == Volatile.Read(ref _connectionGeneration);
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>
    /// Bumping both generation counters makes any quick connect, recovery or auto-reconnect loop
    /// that captured the old values give up at its next check.
    /// </summary>
    private void InvalidateRecovery()
    {
        Interlocked.Increment(ref _quickConnectGeneration);
        Interlocked.Increment(ref _connectionGeneration);
        // The atomic exchange lets only one caller cancel a given source; ObjectDisposedException
        // covers a source its owner has already disposed.
        var recovery = Interlocked.Exchange(ref _recoveryCts, null);
        try { recovery?.Cancel(); }
        catch (ObjectDisposedException) { }
        IsRecovering = false;
        _watchdogStallCount = 0;
    }

    /// <summary>
    /// Ignored while the user is cancelling or ending the session, and after disposal. Otherwise
    /// the handler runs on the UI thread and blocks until it is done.
    /// </summary>
    private void OnTunnelDied()
    {
        if (IsCancelling || IsEndingSession || _disposed)
        {
            return;
        }

        // With no application or dispatcher, or when already on the UI thread, the handler runs
        // inline.
        var dispatcher = Application.Current?.Dispatcher;
        void HandleDeath()
        {
            // A session the service ended (refused, expired, taken by another device) is not
            // reconnected: it ends the way a free session whose slot is gone does.
            if (_tunnel.SessionEndedReason is { Length: > 0 } reason)
            {
                Logger.Warn($"Session ended by the service ({reason}), not renegotiating");
                ShowSessionEnded(reason, _tunnel.SessionEndedByAnotherDevice);
                return;
            }
            Logger.Warn($"Tunnel died unexpectedly, kill switch {(_tunnel.KillSwitchActive ? "held" : "off")}");
            StopStatsTimer();
            MultiHopInfo = null;
            KillSwitchActive = _tunnel.KillSwitchActive;
            VpnStatus = VpnStatus.Disconnected;
            Error = KillSwitchActive
                ? "VPN tunnel died unexpectedly. Kill switch is active, all traffic blocked. Reconnecting..."
                : "VPN tunnel died unexpectedly. Your traffic is no longer protected, reconnecting...";
            // The reconnect loop is fire-and-forget; it handles its own exceptions.
            _ = BeginAutoReconnect();
        }
        if (dispatcher is null || dispatcher.CheckAccess()) HandleDeath();
        else dispatcher.Invoke(HandleDeath);
        // The kill switch state is refreshed whichever branch ran.
        _ = RefreshKillSwitchStateAsync();
    }

    /// <summary>
    /// The field is cleared before the old source is cancelled, so a concurrent caller never
    /// cancels the same source twice.
    /// </summary>
    private void CancelAutoReconnect()
    {
        var old = Interlocked.Exchange(ref _autoReconnectCts, null);
        if (old is null) return;
        try { old.Cancel(); } catch (ObjectDisposedException) { }
        old.Dispose();
    }

    /// <summary>
    /// Each pass reads a step from ReconnectPolicy, waits its delay, checks again that nothing else
    /// has taken over, checks the free slot and then attempts a silent connect. The loop stops on
    /// success, cancellation, disposal, a generation change or the policy giving up.
    /// </summary>
    private async Task BeginAutoReconnect()
    {
        if (IsEndingSession || _disposed) return;
        var server = ConnectedServer ?? SelectedServer;
        // The policy can refuse, based on the reason the service gave for ending the session and
        // on whether any server is known.
        if (!ReconnectPolicy.ShouldAutoReconnect(_tunnel.SessionEndedReason, server is not null)) return;

        // Any earlier loop is cancelled first, so at most one loop owns _autoReconnectCts.
        CancelAutoReconnect();
        var cts = new CancellationTokenSource();
        CancellationToken ct;
        try
        {
        _autoReconnectCts = cts;
        ct = cts.Token;
        var generation = Volatile.Read(ref _connectionGeneration);
        var attempts = 0;
        try
        {
            while (!ct.IsCancellationRequested && !_disposed)
            {
                // A bump here means a user connect or a recovery started after this loop did, so
                // the loop steps aside.
                if (generation != Volatile.Read(ref _connectionGeneration)) return;

                // The attempt count passed in is the one returned by the previous step, starting
                // from zero.
                var step = ReconnectPolicy.Next(attempts, KillSwitchEnabled);
                attempts = step.Attempts;
                if (step.GiveUp)
                {
                    Logger.Warn($"Auto-reconnect gave up after {attempts - 1} attempts");
                    // Leave the recover option visible to the user.
                    Error = "Could not reach the server. Your traffic is no longer protected, reconnect or try another server.";
                    return;
                }

                // The alert only changes the message; the loop keeps retrying.
                if (step.Alert)
                {
                    Error = "No internet, kill switch is on. VeldaLia cannot reach the server and is blocking all traffic to keep you protected.";
                }

                await Task.Delay(step.Delay, ct);
                // Any status other than Disconnected means another path is already connecting or
                // connected.
                if (ct.IsCancellationRequested || _disposed || VpnStatus != VpnStatus.Disconnected || generation != Volatile.Read(ref _connectionGeneration))
                {
                    return;
                }

                // A lost free slot ends the session through ShowSessionEnded instead of retrying.
                if (await FreeSlotLostAsync())
                {
                    return;
                }

                Logger.Info($"Auto-reconnect attempt {attempts}");
                await StartConnectionAsync(silent: true, clearAutoSelected: false, previousServer: null, serverOverride: server);
                if (ct.IsCancellationRequested || _disposed || VpnStatus == VpnStatus.Connected)
                {
                    return;
                }
                // A failed attempt can itself change _connectionGeneration; re-reading it here
                // means the check at the top of the loop only trips on changes made after this
                // attempt.
                generation = Volatile.Read(ref _connectionGeneration);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.Warn($"Auto-reconnect failed: {ex.Message}");
        }
        finally
        {
            // The field is cleared only if it still holds this loop's source, so a newer loop's
            // source is not wiped.
            Interlocked.CompareExchange(ref _autoReconnectCts, null, cts);
        }
        }
        finally
        {
            cts.Dispose();
        }
    }

    private static string PhysicalPathFingerprint()
    {
        try
        {
            return string.Join('|',
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && !n.Name.Equals("VeldaLia", StringComparison.OrdinalIgnoreCase))
                    .Select(n =>
                    {
                        var p = n.GetIPProperties();
                        var addrs = p.UnicastAddresses.Select(a => a.Address)
                            .Concat(p.GatewayAddresses.Select(g => g.Address))
                            .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                        return n.Id + ":" + string.Join(',', addrs);
                    })
                    .OrderBy(s => s, StringComparer.Ordinal));
        }
        catch (Exception) { return Guid.NewGuid().ToString(); }
    }

    /// <summary>
    /// Each call takes a new network generation number. Off the UI thread the refresh is marshalled
    /// there, and Unwrap turns the dispatcher's Task&lt;Task&gt; into the inner task.
    /// </summary>
    internal Task RefreshNetworkStateAsync(bool networkAvailable = true)
    {
        var generation = Interlocked.Increment(ref _networkGeneration);
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.InvokeAsync(() => RefreshObservedNetworkStateAsync(generation, networkAvailable)).Task.Unwrap();
        }

        return RefreshObservedNetworkStateAsync(generation, networkAvailable);
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        OnNetworkStatusChanged(this);
        _ = RefreshNetworkStateAsync();

        var fp = PhysicalPathFingerprint();
        // Idle/disabled: just keep the path current so a later real switch is still detected.
        if (VpnStatus != VpnStatus.Connected || !ObfuscationEnabled)
        {
            _physicalPath = fp;
            return;
        }

        // Changes that leave the physical address-set alone hash the same and bail here.
        // Real path switch -> address-set changes -> falls through.
        if (fp == _physicalPath) return;

        // Brief coalesce for a genuinely multi-adapter change.
        var now = DateTime.UtcNow;
        // Example: a change accepted at t=0 and another at t=900 ms returns here without storing
        // the new fingerprint, so a later event on that path still compares unequal and can
        // trigger a rebind.
        if ((now - _lastNetworkAddressChange).TotalMilliseconds < 1500) return;
        _lastNetworkAddressChange = now;
        // Re-stamp so it rebinds exactly once per switch.
        _physicalPath = fp;

        // Nothing awaits the dispatcher operation, so failures are caught and logged inside the
        // lambda.
        Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                Logger.Info("Network address change detected, rebinding stealth transport");
                await _tunnel.RestartObfuscationAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Path-change recovery failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Only resume events count. While connected, the _powerResumeInFlight flag lets one rebind run
    /// at a time, and the flag is reset on every exit path after it is taken.
    /// </summary>
    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;

        _ = RefreshNetworkStateAsync();

        // Only a live stealth transport needs rebinding on resume.
        if (VpnStatus != VpnStatus.Connected) return;

        // Serialise resume-driven recovery so repeated resume notifications can't start competing stop/start sequences.
        if (Interlocked.CompareExchange(ref _powerResumeInFlight, 1, 0) != 0) return;

        if (!ObfuscationEnabled)
        {
            Interlocked.Exchange(ref _powerResumeInFlight, 0);
            return;
        }

        Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                Logger.Info("Resume from sleep, rebinding stealth transport");
                await _tunnel.RestartObfuscationAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Power-resume recovery failed: {ex.Message}");
            }
            finally
            {
                // Released in finally, so a failed rebind does not block later resumes.
                Interlocked.Exchange(ref _powerResumeInFlight, 0);
            }
        });
    }

    /// <summary>
    /// Offline status is computed on the calling thread and applied on the UI thread; going offline
    /// starts the recheck timer.
    /// </summary>
    private void OnNetworkStatusChanged(object? sender)
    {
        var offline = ConnectErrors.IsUnderlayOffline("VeldaLia");

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            IsNetworkUnavailable = offline;
            if (offline) _networkRecheck.Start();
        });
    }

    /// <summary>
    /// The timer stops itself once the network is back or the view model is disposed; otherwise it
    /// polls again.
    /// </summary>
    private void OnNetworkRecheck(object? sender, EventArgs e)
    {
        if (_disposed || !IsNetworkUnavailable)
        {
            _networkRecheck.Stop();
            return;
        }

        IsNetworkUnavailable = ConnectErrors.IsUnderlayOffline("VeldaLia");
    }

    /// <summary>
    /// Whatever the availability, the refresh receives the reported value. Only a returning network
    /// leads to any action: a stealth rebind while connected, or an auto quick-connect while
    /// disconnected.
    /// </summary>
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        _ = RefreshNetworkStateAsync(e.IsAvailable);

        // After a drop we only act once a network is actually back.
        if (!e.IsAvailable) return;

        if (VpnStatus == VpnStatus.Connected)
        {
            // The stealth transport binds the physical adapter at Start(); after a WiFi<->LTE switch its
            // socket is dead, so rebind it.
            if (ObfuscationEnabled)
            {
                var app = Application.Current;
                // Without an application there is no dispatcher to run the rebind on.
                if (app is null) return;
                app.Dispatcher.BeginInvoke(async () =>
                {
                    try { await _tunnel.RestartObfuscationAsync(); }
                    catch (Exception ex) { Logger.Warn($"Stealth rebind on network change failed: {ex.Message}"); }
                });
            }
            return;
        }
        // Connecting and Disconnecting states are left alone.
        if (VpnStatus != VpnStatus.Disconnected) return;

        // Only auto-reconnect when the user enabled it.
        if (!AutoConnectFeatureEnabled || !IsLoggedIn) return;

        // Re-apply the auto-connect mode gates, so the "network up" path can't
        // reconnect when the user has selected Off or when we're still on a trusted
        // SSID under WiFi mode.
        if (AutoConnectMode == TrayAutoConnect.Off) return;
        // In WiFi mode, a trusted SSID blocks auto-connect.
        if (AutoConnectMode == "WiFi" && WiFiService.IsOnTrustedNetwork(TrustedSSIDs)) return;

        Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            // An auto-connect failure is shown as a tray alert.
            try { await QuickConnectAsync(); }
            catch (Exception ex) { TunnelAlerts.Show(TunnelAlertKind.ConnectRefused, "VeldaLia did not connect", "Auto-connect failed: " + ex.Message, H.NotifyIcon.Core.NotificationIcon.Warning); }
        });
    }

    /// <summary>
    /// Picks the online server with the lowest positive latency, breaking ties by load and then by
    /// ordinal Id. If no online server has a positive latency, the lowest load wins, and the result
    /// is null when none is online. Example: A at 40 ms with load 80 and B at 40 ms with load 30
    /// gives B.
    /// </summary>
    private ServerInfo? FastestServer()
    {
        var online = Servers.Where(s => s.Online).ToList();
        var withLatency = online.Where(s => s.LatencyMs is > 0).ToList();
        return withLatency.Count > 0
            ? withLatency.OrderBy(s => s.LatencyMs).ThenBy(s => s.Load).ThenBy(s => s.Id, StringComparer.Ordinal).First()
            : online.OrderBy(s => s.Load).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
    }

    [RelayCommand]
    internal async Task QuickConnectAsync()
    {
        if (!CanQuickConnect) return;
        // Each call takes a new intent number; an older quick connect still loading servers sees
        // the mismatch and stops.
        var intent = Interlocked.Increment(ref _quickConnectGeneration);
        var generation = Volatile.Read(ref _dataGeneration);

        // From the disconnected state SelectedServer is not set here; ConnectAsync runs with
        // IsAutoSelectedServer marked.
        if (IsDisconnected)
        {
            ShowLocations = false;
            DetailServer = null;
            ActiveView = "Connect";
            IsAutoSelectedServer = true;
            await ConnectAsync();
            return;
        }

        // IsDisconnected false (reconnect/recovery) with no list yet: load it, but don't shadow a user intent that's landed since.
        if (Servers.Count == 0)
        {
            // The connect task is captured so that a connection started while servers load makes
            // this call step back.
            var connectTaskBeforeLoad = _connectTask;
            await LoadServersAsync(isRefresh: false);
            if (!OwnsAccountData(generation) || intent != Volatile.Read(ref _quickConnectGeneration) ||
                !IsConnected || IsConnectionBusy || !ReferenceEquals(connectTaskBeforeLoad, _connectTask))
                return;
        }

        var server = FastestServer();
        if (server is null)
        {
            Error = "No servers available";
            return;
        }

        // Nothing is done when a connection is busy or the fastest server is already the connected
        // one.
        if (IsConnectionBusy || (IsConnected && ConnectedServer?.Id == server.Id)) return;

        InvalidateRecovery();
        ShowLocations = false;
        DetailServer = null;
        ActiveView = "Connect";
        IsAutoSelectedServer = true;

        // A live connection is switched to the new server; otherwise the server is selected and a
        // fresh connect starts.
        if (VpnStatus == VpnStatus.Connected)
        {
            await SwitchToServerAsync(server);
        }
        else
        {
            SelectedServer = server;
            await ConnectAsync();
        }
    }

    [RelayCommand]
    private async Task ConnectToRecentServerAsync(string? serverId)
    {
        // An unknown or null id finds no server and does nothing.
        if (VpnStatus is VpnStatus.Connecting or VpnStatus.Disconnecting) return;

        var server = Servers.FirstOrDefault(s => s.Id == serverId);
        if (server is not null)
        {
            await ConnectToServerAsync(server);
        }
    }


    [RelayCommand]
    private async Task LoadDevicesAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        if (IsLoadingDevices && _deviceLoadGeneration == generation) return;
        _deviceLoadGeneration = generation;
        var publicKey = CurrentDevicePublicKey;
        IsLoadingDevices = true;
        DeviceError = null;
        try
        {
            var response = await _api.GetDevicesResponseAsync();
            // The result is dropped after disposal, an account data change, or a change of this
            // device's key.
            if (_disposed || generation != Volatile.Read(ref _dataGeneration) || publicKey != CurrentDevicePublicKey)
                return;
            Devices.Clear();
            foreach (var d in response.Devices)
                Devices.Add(d);
            _deviceLimit = response.Limit;
            HasLoadedDevices = true;
            NotifyDeviceCounts();
            OnPropertyChanged(nameof(HasOtherDevices));
        }
        catch (Exception ex)
        {
            if (!_disposed && generation == Volatile.Read(ref _dataGeneration) && publicKey == CurrentDevicePublicKey)
                DeviceError = "Failed to load devices: " + ex.Message;
        }
        finally
        {
            // Only the latest load clears the flag and decides whether to reload.
            if (generation == _deviceLoadGeneration)
            {
                IsLoadingDevices = false;
                // Reload if this device's key changed while the fetch was in flight.
                if (!_disposed && IsLoggedIn && ActiveView == "Devices" && generation == Volatile.Read(ref _dataGeneration) &&
                    publicKey != CurrentDevicePublicKey)
                    _ = LoadDevicesAsync();
            }
        }
    }

    /// <summary>
    /// Stage a per-device remove for user confirmation. Cancels silently if this device is
    /// the current logged-in session — the user has to sign out properly instead.
    /// </summary>
    [RelayCommand]
    private void RequestRemoveDevice(DeviceInfo? device)
    {
        // Staging is refused until a list has loaded, and while a reload is running.
        if (!HasLoadedDevices || IsLoadingDevices) return;
        // Match by Id against the live collection, not by reference: the row may be holding a stale
        // DeviceInfo snapshot from before a background reload.
        var live = Devices.FirstOrDefault(d => d.Id == device?.Id);
        if (live is null || IsSelfDevice(live)) return;
        DeviceError = null;
        PendingRemoveDevice = live;
    }

    [RelayCommand]
    private void CancelRemoveDevice()
    {
        PendingRemoveDevice = null;
    }

    /// <summary>Ask the backend to remove the staged device, then refresh the Devices list.</summary>
    [RelayCommand]
    private async Task RemoveDeviceAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        var publicKey = CurrentDevicePublicKey;
        // The pending device is looked up again in the live list, so a reload or a key change
        // while the dialog was open cannot remove a stale or self entry.
        var device = HasLoadedDevices && !IsLoadingDevices
            ? Devices.FirstOrDefault(d => d.Id == PendingRemoveDevice?.Id && !IsSelfDevice(d))
            : null;
        PendingRemoveDevice = null; // close the dialog immediately
        if (device is null || IsSelfDevice(device)) return;
        DeviceError = null;
        try
        {
            await _api.RemoveDeviceAsync(device.Id);
            // The result is dropped if the account data or key captured before the call is no
            // longer current.
            if (!OwnsAccountData(generation, publicKey)) return;
            Devices.Remove(device);
            NotifyDeviceCounts();
            OnPropertyChanged(nameof(HasOtherDevices));
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation, publicKey)) return;
            Logger.Warn($"RemoveDevice failed for {device.Id}: {ex.Message}");
            DeviceError = "Failed to remove device: " + ex.Message;
        }
    }

    /// <summary>
    /// Both keys must be non-empty, so with no current key, or a device with no key, nothing counts
    /// as self.
    /// </summary>
    internal bool IsSelfDevice(DeviceInfo d) =>
        !string.IsNullOrEmpty(CurrentDevicePublicKey)
        && !string.IsNullOrEmpty(d.PublicKey)
        && d.PublicKey == CurrentDevicePublicKey;

    private void NotifyDeviceCounts()
    {
        OnPropertyChanged(nameof(DeviceCountDisplay));
        OnPropertyChanged(nameof(DeviceLimitDisplay));
    }

    /// <summary>
    /// True only when this device is listed and at least one other device is too.
    /// </summary>
    public bool HasOtherDevices =>
        Devices.Any(IsSelfDevice) && Devices.Any(d => !IsSelfDevice(d));

    /// <summary>Stage the "remove all other devices" confirmation dialog.</summary>
    [RelayCommand]
    private void RequestRevokeAll()
    {
        if (!HasOtherDevices) return;
        DeviceError = null;
        PendingRevokeAll = true;
    }

    [RelayCommand]
    private void CancelRevokeAll()
    {
        PendingRevokeAll = false;
    }

    /// <summary>
    /// Remove every other device in one go, one delete per device.
    /// </summary>
    [RelayCommand]
    private async Task RevokeAllOtherDevicesAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        var publicKey = CurrentDevicePublicKey;
        PendingRevokeAll = false;
        DeviceError = null;

        // This device must be listed before the others can be removed.
        if (!Devices.Any(IsSelfDevice))
        {
            DeviceError = "Connect this device before removing all other devices.";
            return;
        }

        // A snapshot is taken because Devices is modified inside the loop.
        var others = Devices.Where(d => !IsSelfDevice(d)).ToList();
        var failures = 0;
        foreach (var d in others)
        {
            // Deletes run one at a time; each success removes its row at once, so a partial
            // failure leaves only the rows that failed.
            if (!OwnsAccountData(generation, publicKey)) return;
            try
            {
                await _api.RemoveDeviceAsync(d.Id);
                if (!OwnsAccountData(generation, publicKey)) return;
                Devices.Remove(d);
                NotifyDeviceCounts();
            }
            catch (Exception ex)
            {
                if (!OwnsAccountData(generation, publicKey)) return;
                failures++;
                Logger.Warn($"RevokeAll failed for {d.Id}: {ex.Message}");
            }
        }
        OnPropertyChanged(nameof(HasOtherDevices));

        // Example: three others with one failed delete gives "Could not remove 1 device. Try
        // again."
        if (failures > 0)
            DeviceError = $"Could not remove {failures} device{(failures == 1 ? "" : "s")}. Try again.";
    }

    /// <summary>Stage the "sign out on all devices" confirmation dialog.</summary>
    [RelayCommand]
    private void RequestSignOutAll()
    {
        DeviceError = null;
        PendingSignOutAll = true;
    }

    [RelayCommand]
    private void CancelSignOutAll()
    {
        PendingSignOutAll = false;
    }

    /// <summary>
    /// Invalidate every session for the account (logs out on every device, including
    /// this one) then run the normal logout flow.
    /// </summary>
    [RelayCommand]
    private async Task SignOutAllDevicesAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        PendingSignOutAll = false;
        DeviceError = null;
        try
        {
            await _api.SignOutAllDevicesAsync();
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation)) return;
            Logger.Warn($"SignOutAllDevices failed: {ex.Message}");
            DeviceError = "Failed to sign out all devices: " + ex.Message;
            return;
        }

        // The local list is cleared only after the server call succeeds and the account is
        // unchanged; LogoutAsync then runs the normal sign-out.
        if (!OwnsAccountData(generation)) return;
        // The sessions are gone server-side, so clear local state.
        Devices.Clear();
        OnPropertyChanged(nameof(HasOtherDevices));
        await LogoutAsync();
    }
}
