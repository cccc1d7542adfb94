/*
 * Handles split-tunnel route editing, starting a multi-hop circuit, tier-gated navigation, the
 * admin dashboard, server selection and switching, teardown, and free-tier upgrade prompts for the
 * main view model. Route edits go to three places: the registry, an unawaited server setting
 * update, and a tunnel-changed mark when the tunnel is up. The admin tabs load in parallel. Each
 * loader snapshots _dataGeneration and drops its result if the account data changed or admin
 * rights were lost meanwhile. Upgrade cards are built with this instance as their IUpsellHost, so
 * their buttons call back into the interface methods at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VeldaLia.Core;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    // ── Commands (split tunnel) ──

    [RelayCommand]
    private void AddSplitTunnelRoute()
    {
        // A stale message is cleared first, so an empty input returns silently with no error
        // showing.
        SplitTunnelError = null;
        var cidr = SplitTunnelCidrInput?.Trim();
        if (string.IsNullOrEmpty(cidr)) return;

        // This is an exact match on the trimmed text, so the same range written two ways counts as
        // two entries.
        if (SplitTunnelRoutes.Contains(cidr))
        {
            SplitTunnelError = "Route already exists";
            return;
        }

        var parts = cidr.Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var ip) ||
            !int.TryParse(parts[1], out var prefix))
        {
            SplitTunnelError = "Invalid CIDR format (e.g. 192.168.1.0/24 or fd00::/64)";
            return;
        }

        var maxPrefix = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32;
        if (prefix < 0 || prefix > maxPrefix)
        {
            SplitTunnelError = $"Prefix must be 0–{maxPrefix}";
            return;
        }
        // A /0 prefix passes the range check above but is refused separately, because it would
        // cover every address.
        if (prefix == 0)
        {
            SplitTunnelError = "A /0 range includes all addresses and isn’t allowed here. Enter a smaller range.";
            return;
        }

        // The route is added, the input is cleared, the list is persisted locally and redrawn, and
        // then the server copy is updated without waiting for the result.
        SplitTunnelRoutes.Add(cidr);
        SplitTunnelCidrInput = "";
        PersistSplitTunnelRoutes();
        RefreshVisibleSplitTunnelRoutes();
        _ = UpdateSetting(new { splitTunnelRoutes = SplitTunnelRoutes.ToList() });

        // A live tunnel is only flagged as changed when split tunnelling is on, since the routes
        // have no effect otherwise.
        if (VpnStatus == VpnStatus.Connected && SplitTunnelEnabled) MarkTunnelSettingsChanged();
    }

    [RelayCommand]
    private void RemoveSplitTunnelRoute(string route)
    {
        // Removing an absent route leaves the collection unchanged, but it is still persisted and
        // pushed to the server.
        SplitTunnelRoutes.Remove(route);
        PersistSplitTunnelRoutes();
        RefreshVisibleSplitTunnelRoutes();
        _ = UpdateSetting(new { splitTunnelRoutes = SplitTunnelRoutes.ToList() });

        if (VpnStatus == VpnStatus.Connected && SplitTunnelEnabled) MarkTunnelSettingsChanged();
    }

    /// <summary>
    /// Stores the routes as one comma-joined string under LocalSettings.KeyPath. Any registry
    /// failure is swallowed, so the in-memory list and the server update still go ahead.
    /// </summary>
    private void PersistSplitTunnelRoutes()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
            key?.SetValue("SplitTunnelRoutes", string.Join(",", SplitTunnelRoutes),
                RegistryValueKind.String);
        }
        catch { }
    }

    // ── Commands (multi-hop) ──

    [RelayCommand]
    private async Task BuildMultiHopCircuitAsync()
    {
        // The checks run in this order: a busy connection is ignored silently, and a live tunnel
        // is refused. A disabled feature reports through Error rather than MultiHopError.
        if (IsConnectionBusy) return;
        if (IsConnected)
        {
            MultiHopError = "Disconnect the current tunnel before building a Multi-Hop circuit.";
            return;
        }
        if (!MultiHopFeatureEnabled)
        {
            Error = "Multi-hop is temporarily unavailable.";
            return;
        }

        // A circuit without an available exit is refused here, before multi-hop is switched on,
        // so later connects stay single-hop.
        if (!AvailableExitCountries.Contains(ExitCountry))
        {
            MultiHopError = "Choose an available exit location before connecting.";
            return;
        }

        // Multi-hop is switched on before connecting so ConnectAsync builds the circuit rather
        // than a single hop. It stays on for later connects until the page switches it off.
        MultiHopEnabled = true;
        // The view moves to Connect before the connect is awaited, so the connect runs with the
        // main screen showing.
        ActiveView = "Connect";
        await ConnectAsync();
    }

    // ── Commands (navigation) ──

    [RelayCommand]
    private void Navigate(string view)
    {
        // The exit picker closes on every navigation. https and mailto targets open through the
        // shell and return before the panel or view change.
        IsExitPickerOpen = false;
        if (view.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || view.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            try { Process.Start(new ProcessStartInfo(view) { UseShellExecute = true }); }
            catch (Exception ex) { Logger.Warn($"Failed to open URL: {ex.Message}"); }
            return;
        }

        // Gating in order: a free non-subscriber asking for SplitTunnel or MultiHop gets the
        // matching locked card. A non-free account without a subscription goes to Paywall for
        // SplitTunnel, MultiHop or Devices. A non-super-admin asking for Admin lands on Settings.
        IsPanelOpen = true;
        if (IsFreeTier && !IsSubscriptionActive && view is "SplitTunnel" or "MultiHop")
        {
            ShowUpsell(view == "MultiHop"
                ? UpsellPrompt.LockedMultiHop
                : UpsellPrompt.LockedSplitTunnel);
            return;
        }
        if (view is "SplitTunnel" or "MultiHop" or "Devices")
        {
            if (!IsSubscriptionActive && !IsFreeTier) { ActiveView = "Paywall"; return; }
        }
        if (view == "Admin" && !IsSuperAdmin) { ActiveView = "Settings"; return; }
        ActiveView = view;
        // Each page's data load starts unawaited after the view is set.
        if (view == "Devices") _ = LoadDevicesAsync();
        if (view == "MultiHop") _ = RetryMultiHopAsync();
        if (view == "Admin") _ = LoadAdminDataAsync();
    }

    /// <summary>
    /// Empties every admin collection, zeroes the counts and clears the failure flags and the
    /// error. It resets the tab to "Abuse" and moves off the Admin view if it is showing.
    /// </summary>
    private void ClearAdminState()
    {
        AdminAbuseEvents.Clear();
        AdminDnsblAll.Clear();
        AdminDnsblListed.Clear();
        AdminDnsblBlocked.Clear();
        AdminConnections.Clear();
        AdminServers.Clear();
        AdminAuditLogs.Clear();
        AdminMetricsPlatforms.Clear();
        AdminMetricsDays.Clear();
        AdminDnsblChecked = AdminDnsblListedCount = AdminDnsblUnknownCount = 0;
        AdminMetricsDownloads = AdminMetricsVersionChecks = 0;
        AdminServersFailed = AdminAuditFailed = AdminMetricsFailed = AdminAbuseFailed =
            AdminDnsblFailed = AdminConnectionsFailed = false;
        AdminError = null;
        IsLoadingAdmin = false;
        AdminTab = "Abuse";
        if (ActiveView == "Admin") ActiveView = "Connect";
    }

    [RelayCommand]
    private void SelectAdminTab(string tab) => AdminTab = tab;

    [RelayCommand]
    private async Task LoadAdminDataAsync()
    {
        // The generation is read before the admin check. The loading flag is only cleared if the
        // same account data is still current and the user is still an admin.
        var generation = Volatile.Read(ref _dataGeneration);
        if (!IsSuperAdmin) return;
        IsLoadingAdmin = true;
        AdminError = null;
        // All failure flags are reset before the six loads start. Each loader catches its own
        // exceptions, so WhenAll completes normally and only the failed tabs are flagged.
        AdminServersFailed = AdminAuditFailed = AdminMetricsFailed = AdminAbuseFailed = AdminDnsblFailed = AdminConnectionsFailed = false;
        await Task.WhenAll(
            LoadAdminAbuseAsync(),
            LoadAdminDnsblAsync(),
            LoadAdminConnectionsAsync(),
            LoadAdminServersAsync(),
            LoadAdminAuditAsync(),
            LoadAdminMetricsAsync()
        );
        if (OwnsAccountData(generation) && IsSuperAdmin) IsLoadingAdmin = false;
    }

    private async Task LoadAdminAbuseAsync()
    {
        // The other loaders follow the same pattern: snapshot the generation, await the API, and
        // discard the result or failure if the generation or admin rights changed. AdminError
        // keeps only the first failure message.
        var generation = Volatile.Read(ref _dataGeneration);
        try
        {
            var response = await _api.GetAdminAbuseAsync();
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            // Events are shown newest first, and a null list becomes empty.
            Replace(AdminAbuseEvents, (response.AbuseEvents ?? []).OrderByDescending(e => e.Timestamp));
            // These derived counts read the collection, so they are raised after it is refilled.
            OnPropertyChanged(nameof(AdminAbuseNodeCount));
            OnPropertyChanged(nameof(AdminAbuseHighCount));
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            AdminAbuseFailed = true;
            AdminError ??= ex.Message;
        }
    }

    private async Task LoadAdminDnsblAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        try
        {
            var response = await _api.GetAdminDnsblAsync();
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            var all = response.All ?? [];
            // If the response has no non-empty Listed or Blocked list, one is derived from All
            // using each entry's Listed or IsUnknown flag.
            var listed = response.Listed is { Count: > 0 } l ? l : all.Where(s => s.Listed).ToList();
            var blocked = response.Blocked is { Count: > 0 } b ? b : all.Where(s => s.IsUnknown).ToList();
            AdminDnsblChecked = response.ServersChecked;
            // Each count takes the larger of the server's figure and the list size. For example,
            // ServersListed 3 with 5 listed entries shows 5.
            AdminDnsblListedCount = Math.Max(response.ServersListed, listed.Count);
            AdminDnsblUnknownCount = Math.Max(response.ServersBlocked, blocked.Count);
            Replace(AdminDnsblAll, all);
            Replace(AdminDnsblListed, listed);
            Replace(AdminDnsblBlocked, blocked);
            OnPropertyChanged(nameof(AdminDnsblCleanCount));
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            AdminDnsblFailed = true;
            AdminError ??= ex.Message;
        }
    }

    private async Task LoadAdminConnectionsAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        try
        {
            var response = await _api.GetAdminConnectionsAsync();
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            Replace(AdminConnections, response.Connections ?? []);
            OnPropertyChanged(nameof(AdminConnectionsMultiHop));
            OnPropertyChanged(nameof(AdminConnectionsServerCount));
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            AdminConnectionsFailed = true;
            AdminError ??= ex.Message;
        }
    }

    private async Task LoadAdminServersAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        try
        {
            // The servers tab uses the general server list call rather than an admin endpoint.
            var servers = await _api.GetServersAsync();
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            Replace(AdminServers, servers);
            OnPropertyChanged(nameof(AdminServersOnline));
            OnPropertyChanged(nameof(AdminServersPeers));
            OnPropertyChanged(nameof(AdminServersOnlineLabel));
            OnPropertyChanged(nameof(AdminServersAvgLoad));
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            AdminServersFailed = true;
            AdminError ??= ex.Message;
        }
    }

    private async Task LoadAdminAuditAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        try
        {
            var response = await _api.GetAdminAuditAsync();
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            Replace(AdminAuditLogs, response.AuditLogs ?? []);
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            AdminAuditFailed = true;
            AdminError ??= ex.Message;
        }
    }

    private async Task LoadAdminMetricsAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        try
        {
            var metrics = await _api.GetAdminMetricsAsync();
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            // Download and version-check totals are set before the two breakdown lists are
            // refilled.
            AdminMetricsDownloads = metrics.DownloadsTotal;
            AdminMetricsVersionChecks = metrics.VersionChecksTotal;
            Replace(AdminMetricsPlatforms, metrics.ByPlatform ?? []);
            Replace(AdminMetricsDays, metrics.RecentDays ?? []);
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation) || !IsSuperAdmin) return;
            AdminMetricsFailed = true;
            AdminError ??= ex.Message;
        }
    }

    /// <summary>
    /// Clears and then adds item by item, so bound views see one reset followed by one change per
    /// item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    // ── Server command ──

    [RelayCommand]
    private Task SelectServerAsync(ServerInfo server)
    {
        // Taps made while a connection is busy, or on an offline server, are ignored. A selection
        // increments _quickConnectGeneration and clears the auto-selected mark.
        if (IsConnectionBusy || !server.Online)
            return Task.CompletedTask;
        Interlocked.Increment(ref _quickConnectGeneration);
        IsAutoSelectedServer = false;
        SelectedServer = server;
        ShowLocations = false;
        return Task.CompletedTask;
    }

    private bool CanConnectToServer(ServerInfo server)
    {
        if (server == null || IsConnectionBusy) return false;
        // The passed server is matched by Id against the current Servers list, so a stale instance
        // only counts if its node is still listed as online.
        if (!Servers.Any(current => current.Id == server.Id && current.Online)) return false;
        // When connected to this same node the command is disabled. Otherwise it allows a connect
        // or a switch.
        return !IsConnected || ConnectedServer?.Id != server.Id;
    }

    /// <summary>
    /// The country screen's primary action. A disconnected client connects to the tapped
    /// node; connected on another node it switches; connected on the same node it does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConnectToServer))]
    private async Task ConnectToServerAsync(ServerInfo server)
    {
        // CanExecute can be out of date when the command runs, so it is checked again here. With
        // no await in between, First below always finds the entry.
        if (!CanConnectToServer(server)) return;
        // The current Servers instance replaces the passed one, so the connect uses fresh server
        // data.
        server = Servers.First(entry => entry.Id == server.Id);
        InvalidateRecovery();
        CancelAutoReconnect();
        ShowLocations = false;
        DetailServer = null;
        IsAutoSelectedServer = false;
        ActiveView = "Connect";
        if (IsConnected)
        {
            await SwitchToServerAsync(server);
        }
        else
        {
            SelectedServer = server;
            await ConnectAsync();
        }
    }

    /// <summary>
    /// Switch flow: while a tunnel is up (or a switch is already in flight) the new
    /// connection is started as a guarded switch that retires the outgoing session;
    /// otherwise a plain connect is made to the new selection.
    /// </summary>
    internal async Task SwitchToServerAsync(ServerInfo server)
    {
        // The outgoing server is captured before SelectedServer changes, so it can be retired
        // after the switch.
        var outgoing = ConnectedServer;
        if (VpnStatus == VpnStatus.Connected && outgoing?.Id == server.Id) return;
        SelectedServer = server;
        // A switch is guarded when a tunnel is up or another switch is in flight. For example,
        // Connecting with no switch in flight cancels the pending attempt and then makes a plain
        // connect.
        var guarded = VpnStatus == VpnStatus.Connected || _switchInFlight;
        if (VpnStatus == VpnStatus.Connecting)
        {
            // If arming the guard fails, the failure is only logged and the cancel still goes
            // ahead.
            if (guarded)
            {
                // Re-arm the switch guard before tearing the pending connection down.
                try { await _tunnel.ArmSwitchGuardAsync(null, null, AllowLanAccess); }
                catch (Exception ex) { Logger.Warn($"Pre-cancel switch guard failed: {ex.Message}"); }
            }
            await CancelConnectAsync();
        }

        if (guarded)
        {
            // The guarded path starts the new connection as a switch and retires the outgoing
            // session, instead of calling ConnectAsync.
            await StartConnectionAsync(guardLost: false, switching: true, retireSession: outgoing);
            return;
        }

        await ConnectAsync();
    }

    // ── Cleanup ──

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // _disposed is set at the start of the disposing branch so a re-entrant call returns. It
        // is set again at the end for calls with disposing false.
        if (_disposed) return;
        if (disposing)
        {
            _disposed = true;
            AbandonAuthentication();
            Interlocked.Increment(ref _publicIpRefreshGeneration);
            InvalidateServerLatencies(clear: true);
            // Tunnel, network and power event handlers are detached and timers stopped before _api
            // is disposed last.
            _tunnel.TunnelDied -= OnTunnelDied;
            InvalidateRecovery();
            // The connect token source may already be disposed, so that one exception is ignored.
            try { _connectCts?.Cancel(); } catch (ObjectDisposedException) { }
            _serverProbeCts?.Cancel();
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            global::Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
            _networkRecheck.Stop();
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            CancelAutoReconnect();
            StopStatsTimer();
            StopLatencyTimer();
            _statsTimer?.Stop();
            _statsTimer?.Dispose();
            _exportMessageTimer?.Stop();
            _exportMessageTimer?.Dispose();
            _twoFAMessageTimer?.Stop();
            _twoFAMessageTimer?.Dispose();
            _api.Dispose();
        }
        _disposed = true;
    }

    // ── Free tier ──

    public IReadOnlyList<string> FreeCities => UpsellCopy.FreeCities(Servers);

    /// <summary>
    /// A free account without a subscription shows the fixed free name; any other account shows
    /// SubscriptionPlan.
    /// </summary>
    public string PlanDisplayName =>
        IsFreeTier && !IsSubscriptionActive ? "VeldaLia Free" : SubscriptionPlan;

    /// <summary>A paid selection the current tier can no longer use falls to auto-select.</summary>
    private void DropPaidSelection()
    {
        // Only a paid server selected on the free tier is cleared. Free servers and paid tiers
        // keep their selection.
        if (IsFreeTier && SelectedServer is { Free: false })
        {
            SelectedServer = null;
            IsAutoSelectedServer = false;
        }
    }

    private void AdoptServerTier(ServerListResponse list)
    {
        // A null tier in the response keeps the previous value. Locked locations are always
        // cleared, but are only refilled, and a paid selection only dropped, on the free tier.
        if (list.IsFreeTier is { } tier) IsFreeTier = tier;
        LockedLocations.Clear();
        if (!IsFreeTier)
            return;
        foreach (var entry in list.LockedLocations ?? [])
            LockedLocations.Add(entry);
        DropPaidSelection();
        OnPropertyChanged(nameof(FreeCities));
    }

    private void ResetFreeTier()
    {
        // Runs on sign-out: prompt state is told about the sign-out, any open card is dismissed,
        // and the pending paywall visit is forgotten.
        _upsellPrompts.NoteSignOut();
        ActiveUpsell?.Dismiss();
        _paywallVisit = null;
        IsFreeTier = false;
    }

    /// <summary>
    /// Whether the VPN is mid-transition: a connect, a disconnect, or a server switch.
    /// </summary>
    private bool IsVpnBusyForUpsell =>
        VpnStatus is VpnStatus.Connecting or VpnStatus.Disconnecting || _switchInFlight;

    /// <summary>
    /// Whether anything else holds the stage right now, in which case no prompt is shown.
    /// </summary>
    private bool IsUpsellCovered =>
        ActiveUpsell != null || !ShowMainContent || IsLocked || ShowLocations || DetailServer != null
        || ShowTunnelDetails || ActiveView == "Paywall";

    [RelayCommand]
    private void ShowLockedLocation(LockedLocation? locked)
    {
        // A null location is ignored; otherwise the card names the locked city.
        if (locked != null)
            ShowUpsell(UpsellPrompt.LockedLocation(locked.City));
    }

    internal void ShowUpsell(UpsellPrompt prompt)
    {
        // Only one card is shown at a time, so the previous card is dismissed first. The new card
        // gets whatever prices are cached, and the price fetch started below only helps later
        // cards.
        ActiveUpsell?.Dismiss();
        ShowLocations = false;
        ActiveUpsell = new UpsellCardViewModel(
            prompt, FreeCities, UpsellPrices.From(_planPrices), this);
        ActiveUpsell.Appeared();
        _ = LoadPlanPricesAsync();
    }

    private async Task LoadPlanPricesAsync()
    {
        // Prices are fetched at most once after a success. A failure leaves them null, so the next
        // call tries again.
        if (_planPrices != null) return;
        try
        {
            _planPrices = (await _api.GetPlanPricesAsync()).Prices;
        }
        catch (Exception ex)
        {
            Logger.Warn($"Plan prices unavailable, using built-in prices: {ex.Message}");
        }
    }

    /// <summary>
    /// The one-time welcome. Shown only to a free-tier account, never alongside the
    /// first-run tour or while anything else holds the stage.
    /// </summary>
    internal async Task OfferSignInUpsellAsync()
    {
        // TakeSignIn gates the prompt per session before any network call.
        if (!IsLoggedIn || Onboarding != null) return;
        var session = _tokens.SessionGeneration;
        if (!_upsellPrompts.TakeSignIn(session)) return;
        try
        {
            var account = await _api.GetAccountAsync();
            if (!account.IsFreeTier) return;
            var status = await _api.GetUpsellStatusAsync();
            await LoadPlanPricesAsync();
            // The account, status and price calls all await, so login, session and screen coverage
            // are checked again before showing.
            if (!IsLoggedIn || _tokens.SessionGeneration != session || IsUpsellCovered)
                return;
            if (_upsellPrompts.ShowsSignIn(account.IsFreeTier, status, IsVpnBusyForUpsell))
                ShowUpsell(UpsellPrompt.SignIn);
        }
        catch (Exception ex)
        {
            Logger.Info($"Sign-in upgrade prompt skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Offered when Settings is reached; the prompt rules decide whether it shows.
    /// </summary>
    internal async Task OfferSettingsUpsellAsync()
    {
        // A failed status call leaves status null. Leaving Settings, changing session or a covered
        // screen also passes null, and ShowsSettings makes the final decision.
        if (!_upsellPrompts.BeginSettingsCheck(IsFreeTier)) return;
        var session = _tokens.SessionGeneration;
        UpsellStatus? status = null;
        try
        {
            status = await _api.GetUpsellStatusAsync();
            if (status.SettingsPromptDue)
                await LoadPlanPricesAsync();
        }
        catch (Exception ex)
        {
            Logger.Info($"Settings upgrade prompt skipped: {ex.Message}");
        }
        var stillOnSettings = IsLoggedIn && _tokens.SessionGeneration == session
            && ActiveView == "Settings" && !IsUpsellCovered;
        if (_upsellPrompts.ShowsSettings(stillOnSettings ? status : null, IsVpnBusyForUpsell))
            ShowUpsell(UpsellPrompt.Settings);
    }

    /// <summary>
    /// Fire-and-forget event reporting. Unsent events are simply lost.
    /// </summary>
    public void ReportUpsell(UpsellEvent? ev)
    {
        if (ev == null) return;
        // Sending runs on the thread pool. A failure is logged at info level and not retried.
        _ = Task.Run(async () =>
        {
            try { await _api.RecordUpsellEventAsync(ev); }
            catch (Exception ex) { Logger.Info($"Upgrade event not recorded: {ex.Message}"); }
        });
    }

    // ── IUpsellHost ──

    async Task<string> IUpsellHost.CheckoutUrlAsync(string plan)
    {
        var checkout = await _api.CreateStripeCheckoutAsync(plan);
        // The checkout URL is used with the null-forgiving operator, so a response without one
        // passes null to the caller.
        return checkout.Url!;
    }

    async Task<bool> IUpsellHost.RefreshPaidAsync()
    {
        // Account and billing are refreshed in parallel, and the result is whatever
        // IsSubscriptionActive holds afterwards.
        await Task.WhenAll(LoadAccountAsync(), LoadBillingAsync());
        return IsSubscriptionActive;
    }

    void IUpsellHost.CloseUpsell(UpsellCardViewModel card)
    {
        // Only the card still showing is cleared, so an older card closing late cannot remove a
        // newer one.
        if (ActiveUpsell == card) ActiveUpsell = null;
    }

    void IUpsellHost.OpenVpnPlus(UpsellCardViewModel card)
    {
        card.Dismiss();
        // The visit records the card's surface so a later purchase can be reported. The plans
        // route does not set it.
        _paywallVisit = new UpsellVisit(card.Prompt.Surface, true);
        SelectedPlanType = "vpn";
        IsYearlyBilling = true;
        ActiveView = "Paywall";
    }

    /// <summary>
    /// Goes through Navigate, so only https and mailto strings open externally; anything else is
    /// treated as a view name.
    /// </summary>
    void IUpsellHost.OpenLink(string url) => Navigate(url);

    void IUpsellHost.OpenPlans(UpsellCardViewModel card)
    {
        card.Dismiss();
        SelectedPlanType = "pro";
        IsYearlyBilling = true;
        ActiveView = "Paywall";
    }

    void IUpsellHost.ConnectHere()
    {
        // Only connects from a disconnected state. The connect is not awaited.
        if (IsDisconnected) _ = ConnectAsync();
    }

    /// <summary>Reports a purchase that began from an upgrade card.</summary>
    private void ReportPaywallPurchase()
    {
        // With no recorded visit, ReportUpsell gets null and does nothing. The visit is cleared so
        // a purchase is reported once.
        ReportUpsell(_paywallVisit?.Purchased());
        _paywallVisit = null;
    }
}
