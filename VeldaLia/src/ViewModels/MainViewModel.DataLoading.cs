using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldaLia.Services;
using VeldaLia.Models;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    private async Task LogoutCoreAsync()
    {
        // Read before the awaited cleanup so that, if a forced sign-out or another logout bumps
        // the generation meanwhile, this logout stops instead of clearing state a second time.
        var generation = Volatile.Read(ref _dataGeneration);
        InvalidateRecovery();
        _serverProbeCts?.Cancel();
        try
        {
            await PrepareForExitAsync();
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation)) return;
            Error = "Could not sign out because VPN cleanup failed: " + ex.Message;
            ActiveView = "Connect";
            return;
        }
        if (!OwnsAccountData(generation)) return;
        // Bumped only after cleanup succeeds, so any load started before this point sees a
        // different generation and drops its result. The checks below compare against this new
        // value.
        generation = Interlocked.Increment(ref _dataGeneration);
        try
        {
            StopStatsTimer();
            StopLatencyTimer();
        }
        catch (Exception ex)
        {
            Logger.Warn("Timer shutdown during logout failed: " + ex.Message);
        }

        // A failed server-side logout is ignored so the local sign-out always completes once
        // cleanup has passed.
        try { await _api.LogoutAsync(); } catch { }

        // Checked again after the await: a revocation or new sign-in during the server call bumps
        // the generation, and this pass must then leave the state alone.
        if (!OwnsAccountData(generation)) return;
        _tokens.Clear();
        HasLoadedDevices = false;
        _deviceLimit = null;
        Devices.Clear();
        OnPropertyChanged(nameof(CurrentDevicePublicKey));
        NotifyDeviceCounts();
        try { _biometricCreds.Clear(); } catch (Exception ex) { Logger.Warn("Biometric cred clear on logout failed: " + ex.Message); }
        OnPropertyChanged(nameof(CanSignInWithBiometric));
        IsLoggedIn = false;
        Account = null;
        Billing = null;
        Servers.Clear();
        ServersRefreshFailed = false;
        FavoriteServerIds.Clear();
        RecentServerIds.Clear();

        try
        {
            // CreateSubKey opens the key or creates it. Passing false to DeleteValue means a value
            // that was never written does not throw.
            using var root = Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
            root?.DeleteValue("FavoriteServerIds", false);
            root?.DeleteValue("RecentServerIds", false);
            root?.DeleteValue("KillSwitchEnabled", false);
            root?.DeleteValue("AllowLanAccess", false);
            root?.DeleteValue("TrafficPaddingEnabled", false);
            root?.DeleteValue("ObfuscationEnabled", false);
            root?.DeleteValue("CustomDnsServer", false);
            root?.DeleteValue("DnsBlockingEnabled", false);
            root?.DeleteValue("AutoConnectMode", false);
            root?.DeleteValue("TrustedSSIDs", false);
        }
        catch { }

        // These in-memory values are reset to their defaults to match the deleted registry values.
        // The kill switch defaults to on, the rest to off.
        KillSwitchEnabled = true;
        AllowLanAccess = false;
        TrafficPaddingEnabled = false;
        ObfuscationEnabled = false;
        DnsBlockingEnabled = false;
        _dnsProviderChoice = null;
        AutoConnectMode = TrayAutoConnect.Off;
        TrustedSSIDs.Clear();
        OnPropertyChanged(nameof(RecentServers));
        OnPropertyChanged(nameof(RecentServersTop3));
        OnPropertyChanged(nameof(HasRecentServers));

        TunnelIP = null;
        Latency = null;
        Protocol = null;
    }

    /// <summary>
    /// Applies a heartbeat status: a lapsed subscription (402/403) disconnects, a revoked
    /// session (401) forces logout, and three missing-session answers (404) in a row
    /// disconnect. Any other status resets the 404 streak.
    /// </summary>
    internal async Task ApplyHeartbeatResultAsync(int code)
    {
        if (code == 402 || code == 403)
        {
            Logger.Warn($"Heartbeat {code}, subscription lapsed, disconnecting");
            Error = "Subscription expired, VPN disconnected";
            await DisconnectAsync();
        }
        else if (code == 401)
        {
            Logger.Warn("Heartbeat 401, session revoked, forcing logout");
            await HandleSessionRevokedAsync();
        }
        else if (code == 404)
        {
            // Only the third 404 in a row disconnects. The 401, 402 and 403 branches do not reset
            // the streak; only the final else does.
            if (++_heartbeatNotFoundStreak < 3) return;
            Logger.Warn($"Heartbeat 404 x{_heartbeatNotFoundStreak}, server lost the session, disconnecting");
            Error = "Server lost the session, VPN disconnected";
            await DisconnectAsync();
        }
        else { _heartbeatNotFoundStreak = 0; }
    }

    // Fired by TokenStore. Only acts after login, and only once per revocation.
    private void OnSessionRevoked()
    {
        if (!IsLoggedIn) return;
        // The atomic exchange lets only the first caller through, even when several threads report
        // the revocation at once.
        if (Interlocked.Exchange(ref _sessionRevokedHandled, 1) == 1) return;
        // Captured now so the dispatched handler skips the revocation if a different session has
        // begun before the dispatcher runs it.
        var generation = _tokens.SessionGeneration;
        var dispatcher = Application.Current?.Dispatcher;
        // Headless (tests): no UI dispatcher, so handle it directly.
        if (dispatcher == null)
        {
            _ = HandleSessionRevokedAsync();
            return;
        }
        // Fire-and-forget dispatch is intentional; the session must still be the same one.
#pragma warning disable CS4014
        dispatcher.InvokeAsync(async () => { if (_tokens.SessionGeneration == generation) await HandleSessionRevokedAsync(); });
#pragma warning restore CS4014
    }

    private Task HandleSessionRevokedAsync() => HandleSessionRevokedCoreAsync(null);

    private async Task HandleSessionRevokedCoreAsync(CancellationTokenSource? unwindingConnection)
    {
        // Paired with EndSessionExit in the finally, so the exit state ends even on the early
        // return below.
        BeginSessionExit();
        try
        {
            InvalidateRecovery();
            // Unlike LogoutCoreAsync, this bumps the generation before the awaited cleanup. Loads
            // in flight, and a logout that is already running, then drop their work.
            var generation = Interlocked.Increment(ref _dataGeneration);
            _serverProbeCts?.Cancel();
            try
            {
                await ExitSessionAsync(unwindingConnection);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Session cleanup failed: {ex.Message}");
            }
            // A later bump, from a new sign-in or a logout, means this pass no longer owns the
            // account data and must not clear it.
            if (!OwnsAccountData(generation)) return;
            try
            {
                StopStatsTimer();
                StopLatencyTimer();
            }
            catch (Exception ex)
            {
                Logger.Warn("Timer shutdown during forced logout failed: " + ex.Message);
            }

            _tokens.Clear();
            IsLoggedIn = false;
            Account = null;
            Billing = null;
            Error = null;
            SessionNotice = "Session expired, please sign in again.";
        }
        finally
        {
            EndSessionExit();
        }
    }

    [RelayCommand]
    private void ToggleRegister()
    {
        AbandonAuthentication();
        SessionNotice = null;
        IsRegisterMode = !IsRegisterMode;
        Needs2FA = false;
        _pendingTempToken = null;
        TotpCode = "";
        TwoFactorPrompt = DefaultTwoFactorPrompt;
        AuthError = null;
        ConfirmPassword = "";
        AgreedToTerms = false;
    }

    [RelayCommand]
    private void ToggleAgreedToTerms() => AgreedToTerms = !AgreedToTerms;

    private bool CanRestartSignIn() => !IsAuthLoading && !IsPasskeyBusy;

    [RelayCommand(CanExecute = nameof(CanRestartSignIn))]
    private void RestartSignIn()
    {
        // Checked again because the command can be invoked without going through CanExecute.
        if (!CanRestartSignIn()) return;
        AbandonAuthentication();
        AuthError = null;
        Password = "";
        SessionNotice = "Please sign in again to start a new verification session.";
    }

    private void ResetTwoFactorChallenge()
    {
        _pendingTempToken = null;
        Needs2FA = HasPasskey = false;
        HasTotp = true;
        TotpCode = "";
        TwoFactorPrompt = DefaultTwoFactorPrompt;
    }

    /// <summary>
    /// Expiry is recognised by a 401 together with the message text. Any other 401 falls through to
    /// the generic AuthError.
    /// </summary>
    private static bool IsExpiredTwoFactor(ApiException error) =>
        error.StatusCode == System.Net.HttpStatusCode.Unauthorized
        && (error.Message.Contains("temp token", StringComparison.OrdinalIgnoreCase)
            || error.Message.Contains("session expired", StringComparison.OrdinalIgnoreCase));

    [RelayCommand]
    private async Task Verify2FAAsync()
    {
        if (!CanVerify2FA) return;
        // Without a temp token the challenge cannot continue, so the flow is expired rather than
        // sent to the server.
        if (_pendingTempToken == null)
        {
            ExpireAuthentication();
            return;
        }
        // The token and code are copied before the await, so edits the user makes during the
        // request do not affect it.
        var tempToken = _pendingTempToken;
        var code = TotpCode;
        var work = BeginAuthenticationWork();
        try
        {
            var loginResult = await _api.Login2FAAsync(tempToken, code, work.CancellationToken);
            // If the attempt was abandoned or restarted during the await, its result is discarded.
            if (!OwnsAuthentication(work.Generation)) return;
            if (loginResult.Requires2fa)
            {
                // The server can ask for a further code, so the flow stays in two-factor mode with
                // a new prompt.
                BeginTwoFactor(loginResult, "Enter the code from your VeldaLia authenticator");
            }
            else
            {
                await CompleteLoginAsync();
            }
        }
        catch (OperationCanceledException) when (work.CancellationToken.IsCancellationRequested)
        {
        }
        catch (ApiException ex) when (IsExpiredTwoFactor(ex))
        {
            // Only the attempt that still owns the flow expires it. A newer attempt is left
            // untouched.
            if (OwnsAuthentication(work.Generation)) ExpireAuthentication();
        }
        catch (Exception ex)
        {
            if (OwnsAuthentication(work.Generation)) AuthError = ex.Message;
        }
        finally
        {
            // The spinner is cleared only by the owning attempt, so a newer attempt's loading
            // state survives.
            if (OwnsAuthentication(work.Generation)) IsAuthLoading = false;
        }
    }

    /// <summary>
    /// Loads servers, account, billing, update status, public IP, and warrant canary
    /// concurrently.
    /// </summary>
    [RelayCommand]
    internal async Task LoadDataAsync()
    {
        await Task.WhenAll(
            LoadServersAsync(),
            LoadAccountAsync(),
            LoadBillingAsync(),
            CheckForUpdatesAsync(),
            RefreshPublicIpAsync(),
            LoadWarrantCanaryAsync()
        );
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // Rate-limit: skip if checked less than 24h ago
            long lastCheck = 0;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(LocalSettings.KeyPath);
                // The value may be a QWORD, a DWORD or a string. It is written back as a string
                // below.
                if (key?.GetValue("LastUpdateCheck") is long lc) lastCheck = lc;
                else if (key?.GetValue("LastUpdateCheck") is int ic) lastCheck = ic;
                else if (key?.GetValue("LastUpdateCheck") is string sc && long.TryParse(sc, out var lsc)) lastCheck = lsc;
            }
            catch { }
            // 86,400,000 ms is 24 h. With no stored value lastCheck stays 0, so the check runs.
            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastCheck < 86_400_000) return;

            var versionInfo = await _api.GetVersionAsync();
            // ToString(3) keeps major.minor.build, for example "2.4.1".
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

            // Store latest version + correct per-arch SHA256 for the download
            _latestClientVersion = versionInfo.LatestClientVersion;
            // The hash is taken for the running architecture, so the downloaded installer is
            // checked against the matching build.
            _latestInstallerSha256 = UpdateService.CurrentArch == "arm64"
                ? versionInfo.LatestWindowsArm64Sha256
                : versionInfo.LatestWindowsX64Sha256;

            // Naive version comparison (sufficient for semver with small numbers)
            if (CompareVersions(currentVersion, versionInfo.MinClientVersion) < 0)
            {
                // When an update is required, UpdateAvailableVersion is not set.
                UpdateRequired = true;
            }
            else if (CompareVersions(currentVersion, versionInfo.LatestClientVersion) < 0)
            {
                UpdateAvailableVersion = versionInfo.LatestClientVersion;
            }

            // Record check time
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
                // Reached only after GetVersionAsync succeeds, so a failed check is retried on the
                // next load instead of waiting 24 h.
                key?.SetValue("LastUpdateCheck", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(), RegistryValueKind.String);
            }
            catch { }
        }
        catch { /* Version check is non-critical, silently failing is acceptable */ }
    }

    private static int CompareVersions(string a, string b)
    {
        // Parts that are not numbers count as 0, so "1.2.3-beta" compares as 1.2.0. Missing parts
        // also count as 0, so "1.2" equals "1.2.0", and "1.10" is newer than "1.9".
        var aParts = a.Split('.').Select(s => int.TryParse(s, out var v) ? v : 0).ToArray();
        var bParts = b.Split('.').Select(s => int.TryParse(s, out var v) ? v : 0).ToArray();
        for (int i = 0; i < Math.Max(aParts.Length, bParts.Length); i++)
        {
            int av = i < aParts.Length ? aParts[i] : 0;
            int bv = i < bParts.Length ? bParts[i] : 0;
            if (av != bv) return av.CompareTo(bv);
        }
        return 0;
    }

    [RelayCommand]
    private void DismissUpdateAvailable() => UpdateAvailableVersion = null;

    private async Task LoadBillingAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        try
        {
            var b = await _api.GetBillingStatusAsync();
            // A result that arrives after a sign-out or a forced sign-out is dropped.
            if (OwnsAccountData(generation)) Billing = b;
        }
        catch (Exception ex) { Logger.Warn("Failed to load billing: " + ex.Message); }
    }

    /// <summary>
    /// Returns from the "Complete payment in your browser" state to the plan picker, so a
    /// bad checkout URL or a browser that never opened is never a dead end.
    /// </summary>
    [RelayCommand]
    private void ChooseDifferentPlan()
    {
        // Ignored while a checkout request is running, so its completion is not overwritten.
        if (IsCheckoutLoading) return;
        IsAwaitingCheckout = false;
        CheckoutMessage = null;
    }

    /// <summary>
    /// The exact backend plan id for the current selection:
    ///   vpn + monthly  -> VPN standalone $7.99/mo
    ///   vpn + yearly   -> VPN standalone $79/yr
    ///   pro + yearly   -> VPN &amp; Pro Bundle $99/yr
    ///   anything else  -> VPN &amp; Pro Bundle $9.99/mo
    /// </summary>
    public string SelectedPlanId => (SelectedPlanType, IsYearlyBilling) switch
    {
        ("vpn", false) => "vpn_standalone_monthly",
        ("vpn", true) => "vpn_standalone_yearly",
        ("pro", true) => "bundle_yearly",
        _ => "bundle_monthly",
    };

    // Per-plan prices for the current billing period.
    public string VpnPriceText => IsYearlyBilling ? "$79.00 / year" : "$7.99 / month";
    public string ProPriceText => IsYearlyBilling ? "$99.00 / year" : "$9.99 / month";
    public bool IsMonthlyBilling => !IsYearlyBilling;

    // True for the checked plan's radio.
    public bool IsVpnSelected => SelectedPlanType == "vpn";
    public bool IsProSelected => SelectedPlanType == "pro";

    [RelayCommand]
    private void SelectPlanType(string type) => SelectedPlanType = type;

    [RelayCommand]
    private void SetBilling(string period) => IsYearlyBilling = period == "yearly";

    [RelayCommand]
    private async Task SubscribeAsync(string plan)
    {
        if (string.IsNullOrEmpty(plan) || IsCheckoutLoading) return;
        // Captured so a sign-out during the request stops the result from reaching the next
        // account's screen.
        var generation = Volatile.Read(ref _dataGeneration);
        IsCheckoutLoading = true;
        CheckoutMessage = null;
        try
        {
            var result = await _api.CreateStripeCheckoutAsync(plan);
            if (!OwnsAccountData(generation)) return;
            // Only https links are handed to the shell. Anything else shows a message instead of
            // being opened.
            if (!result.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                CheckoutMessage = "Received an invalid checkout link. Please try again.";
                return;
            }
            Process.Start(new ProcessStartInfo(result.Url) { UseShellExecute = true });
            IsAwaitingCheckout = true;
            CheckoutMessage = "Complete your payment in the browser, then choose Check payment status.";
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation)) return;
            Logger.Warn("Checkout failed: " + ex.Message);
            CheckoutMessage = "Could not start checkout: " + ex.Message;
        }
        finally
        {
            // Only the owning generation clears the flag, which belongs to the new session after a
            // sign-out.
            if (OwnsAccountData(generation)) IsCheckoutLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshSubscriptionAsync()
    {
        if (IsCheckoutLoading) return;
        var generation = Volatile.Read(ref _dataGeneration);
        IsCheckoutLoading = true;
        try
        {
            await Task.WhenAll(LoadAccountAsync(), LoadBillingAsync());
            if (!OwnsAccountData(generation)) return;
            // A failed account load is reported as such, not as "no active subscription".
            if (AccountLoadError != null)
            {
                CheckoutMessage = AccountLoadError;
                return;
            }
            if (IsSubscriptionActive)
            {
                ReportPaywallPurchase();
                IsAwaitingCheckout = false;
                CheckoutMessage = null;
                if (Onboarding?.ShowPaywall == true)
                    Onboarding.ContinueToPro();
                else
                    ActiveView = "Connect";
            }
            else
            {
                CheckoutMessage = "No active subscription found yet. If you just paid, wait a moment and refresh again.";
            }
        }
        finally
        {
            if (OwnsAccountData(generation)) IsCheckoutLoading = false;
        }
    }

    private async Task LoadServersAsync(bool isRefresh = false)
    {
        // Two counters: the data generation drops results across sign-outs, and the request number
        // keeps only the newest of overlapping loads.
        var dataGeneration = Volatile.Read(ref _dataGeneration);
        var request = Interlocked.Increment(ref _serverLoadGeneration);

        // Only show loading spinner on initial load, not on refresh. If this request is
        // stale, the spinner belongs to the request that superseded it: the finally below
        // leaves it alone.
        if (!isRefresh) IsLoadingServers = true;
        ServersError = null;  // Clear previous error

        try
        {
            var result = await _api.GetServerListAsync();
            var fresh = result.Servers;
            // Checked after the await. The _disposed check stops a torn-down view model from being
            // updated.
            if (_disposed || dataGeneration != Volatile.Read(ref _dataGeneration) ||
                request != Volatile.Read(ref _serverLoadGeneration)) return;

            // Preserve each server's measured latency across the replace and re-probe.
            MergeServers(fresh.OrderBy(s => s.Location).ThenBy(s => s.City).ToList());
            AdoptServerTier(result);
            ServersRefreshFailed = false;
            OnPropertyChanged(nameof(RecentServers));
            OnPropertyChanged(nameof(RecentServersTop3));
            OnPropertyChanged(nameof(HasRecentServers));
            // Offline servers and empty locations are left out of the exit country list.
            var countries = fresh.Where(s => s.Online).Select(s => s.Location).Where(l => !string.IsNullOrEmpty(l)).Distinct().OrderBy(c => c).ToList();
            AvailableExitCountries.Clear();
            foreach (var c in countries) AvailableExitCountries.Add(c);

            // Re-apply the saved exit selection against the fresh list.
            ResolveExitPin(string.IsNullOrEmpty(_savedExitServerId) ? null : _savedExitServerId);
            _savedExitServerId = null;

            // Started without awaiting. The sweep itself checks visibility and tunnel state.
            _ = ProbeServerLatenciesAsync();
        }
        catch (Exception ex)
        {
            if (dataGeneration == Volatile.Read(ref _dataGeneration) &&
                request == Volatile.Read(ref _serverLoadGeneration))
            {
                Logger.Warn("Failed to load servers: " + ex.Message);
                // The error is shown only when there is no list at all. Otherwise the old list
                // stays and only the refresh-failed flag is set.
                if (Servers.Count == 0) ServersError = "Couldn’t load servers.";
                else ServersRefreshFailed = true;
            }
        }
        finally
        {
            // Only the newest request clears the spinner, so a stale request never hides another
            // request's spinner.
            if (request == Volatile.Read(ref _serverLoadGeneration)) IsLoadingServers = false;
            NotifyConnectionPresentation();
        }
    }

    /// <summary>
    /// Applies a fresh server list in place. The Servers collection is the live binding
    /// source, so it is never replaced wholesale: each entry is patched into place and
    /// surplus entries are removed. Latency already known for a server is carried over to
    /// its fresh entry, and the selected and detail servers are re-resolved to the
    /// instances the collection now holds (or marked offline when they are gone).
    /// </summary>
    private void MergeServers(List<ServerInfo> fresh)
    {
        var oldLatency = new Dictionary<string, int?>();
        // Keyed by Id. With duplicate ids, the later entry's latency wins.
        foreach (var s in Servers) oldLatency[s.Id] = s.LatencyMs;
        foreach (var server in fresh)
            if (oldLatency.TryGetValue(server.Id, out var ms)) server.LatencyMs = ms;

        var ids = fresh.Select(s => s.Id).ToHashSet();
        // Removing from the end keeps the remaining indices valid during the loop.
        for (var i = Servers.Count - 1; i >= 0; i--)
            if (!ids.Contains(Servers[i].Id)) Servers.RemoveAt(i);
        for (var i = 0; i < fresh.Count; i++)
        {
            if (i >= Servers.Count) Servers.Add(fresh[i]);
            else if (Servers[i] != fresh[i]) Servers[i] = fresh[i];
        }

        // Re-resolve the selected and detail servers against the updated collection.
        var picked = SelectedServer;
        if (picked != null)
        {
            var now = Servers.FirstOrDefault(s => s.Id == picked.Id);
            // A server that disappeared stays selected as an offline copy instead of clearing the
            // selection.
            if (now != picked) SelectedServer = now ?? picked with { Online = false };
        }
        var detail = DetailServer;
        if (detail != null)
        {
            DetailServer = Servers.FirstOrDefault(server => server.Id == detail.Id)
                ?? detail with { Online = false };
        }

        AdoptSavedConnectedServer();
    }

    /// <summary>
    /// Manual pull-to-refresh of the server list.
    /// </summary>
    [RelayCommand]
    private async Task RefreshServersAsync()
    {
        if (!IsLoggedIn) return;
        IsRefreshingServers = true;
        try { await LoadServersAsync(isRefresh: true); }
        finally { IsRefreshingServers = false; }
    }

    /// <summary>
    /// Opening a page that shows the server list triggers a fresh load. A no-op while a
    /// load or refresh is already running.
    /// </summary>
    internal void RefreshServersOnOpen()
    {
        if (!IsLoggedIn || IsLoadingServers || IsRefreshingServers) return;
        _ = LoadServersAsync(isRefresh: true);
    }

    /// <summary>
    /// Invalidates outstanding sweeps and, when asked, clears the known latencies.
    /// </summary>
    private void InvalidateServerLatencies(bool clear = true)
    {
        // A running sweep compares its generation at the end, so bumping it here makes that sweep
        // discard its results.
        _latencyGeneration++;
        try { _serverProbeCts?.Cancel(); }
        catch (ObjectDisposedException) { } // The source may already be disposed.
        if (clear)
        {
            foreach (var server in Servers) server.LatencyMs = null;
        }
        NotifyConnectionPresentation();
    }

    /// <summary>
    /// Tracks how many server lists are visible. When the last one goes away (and no
    /// connection is being prepared) the sweep is stopped; a newly visible list refreshes
    /// the servers and their latencies.
    /// </summary>
    internal void SetServersVisible(bool visible)
    {
        // Clamped at 0 so an extra hide cannot drive the count negative and hide the next show.
        _visibleServerLists = Math.Max(0, _visibleServerLists + (visible ? 1 : -1));
        // While connecting, the sweep is kept so connection preparation can still use its
        // measurements.
        if (_visibleServerLists == 0 && !IsConnecting)
        {
            _serverProbeCts?.Cancel();
            return;
        }
        if (visible) { RefreshServersOnOpen(); RefreshServerLatencies(); }
    }

    /// <summary>
    /// Starts a latency probe when there are servers to measure.
    /// </summary>
    internal void RefreshServerLatencies()
    {
        if (Servers.Count > 0) _ = ProbeServerLatenciesAsync();
    }

    private Task ProbeServerLatenciesAsync(bool preparingConnection = false)
    {
        // Without a visible list, only a connection being prepared asks for measurements.
        if (!preparingConnection && _visibleServerLists == 0) return Task.CompletedTask;
        // && binds tighter than ||, so a non-disconnected status blocks the probe unless a
        // connection is being prepared.
        if (_disposed || _tunnel.IsRunning || KillSwitchActive || _tunnel.KillSwitchActive ||
            VpnStatus != VpnStatus.Disconnected
            && (!preparingConnection || !IsConnecting))
            return Task.CompletedTask;
        var networkGeneration = Volatile.Read(ref _networkGeneration);
        // An unfinished sweep with the same generations and no cancellation is shared, not
        // restarted.
        if (_latencySweepTask is { IsCompleted: false } &&
            _serverProbeCts is { IsCancellationRequested: false } &&
            _latencySweepGeneration == _latencyGeneration &&
            _latencySweepNetworkGeneration == networkGeneration)
            return _latencySweepTask;
        var cts = new CancellationTokenSource();
        _serverProbeCts = cts;
        _latencySweepGeneration = _latencyGeneration;
        _latencySweepNetworkGeneration = networkGeneration;
        // Known values are cleared when a new sweep starts, so results from an earlier network or
        // generation are not shown.
        foreach (var server in Servers) server.LatencyMs = null;
        return _latencySweepTask = MeasureServerLatenciesAsync(
            _latencyGeneration, networkGeneration, cts);
    }

    /// <summary>
    /// Measures latency to every online server with a public IP and stores the results,
    /// unless the sweep was superseded, cancelled or the state moved on meanwhile.
    /// </summary>
    private async Task MeasureServerLatenciesAsync(
        int generation, int networkGeneration, CancellationTokenSource cts)
    {
        var dataGeneration = Volatile.Read(ref _dataGeneration);
        try
        {
            var targets = Servers
                .Where(s => s.Online && !string.IsNullOrEmpty(s.PublicIp))
                .Select(s => (s.Id, s.PublicIp, s.ObfuscationPort))
                .ToList();

            if (targets.Count == 0)
            {
                Logger.Info($"Latency sweep: 0 targets of {Servers.Count} servers (no public_ip)");
                return;
            }

            var results = await _measureServerLatencies(targets, cts.Token);
            // After the await, any change of account, sweep generation, network, tunnel or
            // visibility discards the results.
            if (!OwnsAccountData(dataGeneration) || cts.IsCancellationRequested ||
                generation != _latencyGeneration ||
                networkGeneration != Volatile.Read(ref _networkGeneration) ||
                _tunnel.IsRunning || KillSwitchActive || _tunnel.KillSwitchActive ||
                !IsConnecting && (_visibleServerLists == 0 || !IsDisconnected))
                return;
            Logger.Info($"Latency sweep: {targets.Count} targets, {results.Count} answered");

            foreach (var server in Servers)
                server.LatencyMs = results.TryGetValue(server.Id, out var rtt) ? rtt : null;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Logger.Warn("Latency sweep failed: " + ex.Message);
        }
        finally
        {
            // Release the sweep only if it is still the current one.
            if (ReferenceEquals(_serverProbeCts, cts)) { _serverProbeCts = null; _latencySweepTask = null; }
            NotifyConnectionPresentation();
            // A cancelled sweep is restarted only while a list is visible, the client is
            // idle and nothing has invalidated the measurement in the meantime.
            if (cts.IsCancellationRequested && OwnsAccountData(dataGeneration) && _visibleServerLists > 0 &&
                IsDisconnected && generation == _latencyGeneration &&
                networkGeneration == Volatile.Read(ref _networkGeneration)
                && !KillSwitchActive && !_tunnel.KillSwitchActive && !_tunnel.IsRunning)
                RefreshServerLatencies();
            // Disposed last, after the shared field no longer refers to it.
            cts.Dispose();
        }
    }

    private async Task LoadAccountAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        // Cleared before the fetch; only a real failure below repopulates it.
        AccountLoadError = null;

        // The email write-back is keyed to the session that made this request.
        var session = _tokens.SessionGeneration;
        try
        {
            var account = await _api.GetAccountAsync();
            // The email is adopted before the generation check. Being keyed to the session, it is
            // still recorded after a local generation bump.
            _tokens.AdoptAccountEmail(session, account.Email);
            if (generation != Volatile.Read(ref _dataGeneration) || _disposed) return;
            Account = account;

            if (account.Settings is { } settings)
            {
                AdoptServerSettings(settings);
            }
        }
        catch (Exception ex)
        {
            // Tokens cleared while logged in means the session was revoked: force logout.
            if (_disposed || generation != Volatile.Read(ref _dataGeneration)) return;
            // Tokens that are empty while still signed in mean the session was revoked, so this is
            // handled as a forced sign-out rather than a load error.
            if (IsLoggedIn && !_tokens.HasTokens)
            {
                Logger.Warn("Account load failed with cleared tokens, session revoked, forcing logout");
                await HandleSessionRevokedAsync();
                return;
            }
            Logger.Warn("Failed to load account: " + ex.Message);
            // Surfaced on the account panes so a failed load shows an error, not a
            // permanent "Loading...".
            if (generation == Volatile.Read(ref _dataGeneration)) AccountLoadError = "Failed to load account info: " + ex.Message;
        }
    }
}
