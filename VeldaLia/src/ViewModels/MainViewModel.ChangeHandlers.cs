/*
 * Reacts to changes of the view model's observable properties through the partial hooks that
 * CommunityToolkit.Mvvm's generated setters call after storing a new value. Most hooks re-raise
 * PropertyChanged for the computed properties that read the changed value, so bindings refresh.
 * Others persist the value under the current user's registry key or through PersistSetting, send
 * it to the account through UpdateSetting, or flag a live tunnel with MarkTunnelSettingsChanged.
 * Guard fields (_revertingSplitTunnelApps, _revertingSplitTunnelEnabled, _adoptingServerSettings,
 * _applyingDnsDraft, _revertingDnsBlocking) let code set a property without its hook saving or
 * prompting again. A generation counter lets status and kill-switch changes invalidate a pending
 * public IP refresh.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using VeldaLia.Models;
using VeldaLia.Services;
using H.NotifyIcon.Core;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{

    /// <summary>
    /// Recovery-code, lost-factor flag and lost-factor code changes all go through
    /// NotifyRecoveryActions, so the recovery action states are refreshed from one place.
    /// </summary>
    partial void OnRecoveryCodeSentChanged(bool value)
    {
        NotifyRecoveryActions();
    }


    /// <summary>
    /// Entering or leaving lost-factor recovery also changes whether the ordinary second-factor
    /// paths are offered, so the verify and passkey flags are re-raised too.
    /// </summary>
    partial void OnNeedsLostFactorRecoveryChanged(bool value)
    {
        NotifyRecoveryActions();
        OnPropertyChanged(nameof(CanVerify2FA));
        OnPropertyChanged(nameof(CanUsePasskey));
    }


    partial void OnLostFactorCodeChanged(string? value)
    {
        NotifyRecoveryActions();
    }


    partial void OnLostFactorCodeSentChanged(bool value)
    {
        NotifyRecoveryActions();
    }


    partial void OnVpnStatusChanged(VpnStatus value)
    {
        // Any connection state change invalidates a pending public IP refresh.
        Interlocked.Increment(ref _publicIpRefreshGeneration);
        // _lastMapServer is cleared only on Disconnected, so transitional states keep it.
        if (value == VpnStatus.Disconnected) _lastMapServer = null;
        // Latency readings are invalidated on reaching Connected or Blocked, which is the same
        // call OnKillSwitchActiveChanged makes when the kill switch engages.
        if (value == VpnStatus.Connected || value == VpnStatus.Blocked) InvalidateServerLatencies(false);
        NotifyConnectionPresentation();
        if (value == VpnStatus.Disconnected)
        {
            // Only Disconnected re-reads the public IP. It starts after the generation increment
            // above, so it belongs to the current generation and a later status change outdates
            // it.
            RefreshPublicIpAsync();
        }

        // Every computed property that reads VpnStatus must be re-raised here. A new
        // status-dependent property left out of this list shows a stale value until some other
        // notification fires.
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ShowKillSwitchRecovery));
        OnPropertyChanged(nameof(IsDisconnected));
        OnPropertyChanged(nameof(ShowExposedIp));
        OnPropertyChanged(nameof(VpnStatusText));
        OnPropertyChanged(nameof(StatusTitle));
        OnPropertyChanged(nameof(StatusSubtitle));
        OnPropertyChanged(nameof(StatusPillText));
        OnPropertyChanged(nameof(StatusPillBrush));
        OnPropertyChanged(nameof(StatusPillBgBrush));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusIconGeometry));
        OnPropertyChanged(nameof(StatusGlyphVisibility));
        OnPropertyChanged(nameof(OrbActionName));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(StatusIconBrush));
        OnPropertyChanged(nameof(StatusButtonBrush));
        OnPropertyChanged(nameof(StatusHaloBrush));
        OnPropertyChanged(nameof(StatusCoreBrush));
        OnPropertyChanged(nameof(StatusShadow));
        NotifyWidgetStatus();
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(IsDisconnecting));
        OnPropertyChanged(nameof(IsTransitioning));
        OnPropertyChanged(nameof(PqWarningVisible));
        OnPropertyChanged(nameof(PqStatusSubtitle));
        OnPropertyChanged(nameof(IsMultiHopConnected));
        OnPropertyChanged(nameof(MultiHopCircuitDisplay));
        OnPropertyChanged(nameof(ShowReconnectInSettings));
        OnPropertyChanged(nameof(IsTrafficPaddingActive));
        OnPropertyChanged(nameof(IsObfuscationActive));
        OnPropertyChanged(nameof(IsDnsBlockingActive));
        OnPropertyChanged(nameof(IsSplitTunnelActive));
        OnPropertyChanged(nameof(ShowsServerName));
        OnPropertyChanged(nameof(CanClearServer));
        OnPropertyChanged(nameof(HeroTitle));
        OnPropertyChanged(nameof(ShowsNoServerPick));
        OnPropertyChanged(nameof(ActiveServerCityDisplay));
        OnPropertyChanged(nameof(ShowsServerDetails));
        OnPropertyChanged(nameof(ShowsNoServerHint));
        NotifyBlockedState();
        // Stats polling starts on Connected and stops only on Disconnected, so intermediate states
        // such as Blocked leave the timer as it was.
        if (value == VpnStatus.Connected)
        {
            StartStatsTimer();
            // ConnectedServer wins when set and SelectedServer is the fallback. With neither set,
            // nothing is recorded as recent.
            var server = ConnectedServer ?? SelectedServer;
            if (server != null) AddRecentServer(server.Id);
        }
        else if (value == VpnStatus.Disconnected)
        {
            StopStatsTimer();
        }
    }


    /// <summary>
    /// Every server display property derives from SelectedServer, so all are re-raised before the
    /// active-server and selection-state groups.
    /// </summary>
    partial void OnSelectedServerChanged(ServerInfo? value)
    {
        OnPropertyChanged(nameof(ServerName));
        OnPropertyChanged(nameof(ServerCountry));
        OnPropertyChanged(nameof(ServerFlag));
        OnPropertyChanged(nameof(ServerLocation));
        OnPropertyChanged(nameof(ServerLocationDisplay));
        NotifyActiveServer();
        NotifyServerSelectionState();
    }


    /// <summary>
    /// Auto-selection affects only the selection-state group, not the server display properties.
    /// </summary>
    partial void OnIsAutoSelectedServerChanged(bool value)
    {
        NotifyServerSelectionState();
    }

    /// Optional multi-hop exit country, persisted as a plain registry value.

    partial void OnExitCountryChanged(string? value)
    {
        // Null is stored as an empty string, and any registry failure is swallowed, so the
        // in-memory value stays in effect for the session even when the write fails.
        try { using var key = Registry.CurrentUser.CreateSubKey(VeldaLia.Services.LocalSettings.KeyPath); key?.SetValue("ExitCountry", value ?? "", RegistryValueKind.String); } catch { }
        // The exit pin is re-resolved on every change, including a change to null.
        ResolveExitPin(null);
        OnPropertyChanged(nameof(ExitSelectionDisplay));
    }

    /// Active multi-hop route details.

    partial void OnMultiHopInfoChanged(MultiHopResponse? value)
    {
        // Only a null route clears the cached exit pin; a replacement route keeps it.
        if (value == null) _multiHopExitPin = null;
        NotifyConnectionPresentation();
        OnPropertyChanged(nameof(IsMultiHopConnected));
        OnPropertyChanged(nameof(MultiHopCircuitDisplay));
    }

    /// Optional multi-hop exit server, persisted like ExitCountry.

    partial void OnSelectedExitServerChanged(ServerInfo? value)
    {
        // Only the server Id is stored, as an empty string when no exit server is chosen, with
        // failures ignored as for ExitCountry.
        try { using var key = Registry.CurrentUser.CreateSubKey(VeldaLia.Services.LocalSettings.KeyPath); key?.SetValue("ExitServerId", value?.Id ?? "", RegistryValueKind.String); } catch { }
        OnPropertyChanged(nameof(ExitSelectionDisplay));
        OnPropertyChanged(nameof(ExitPickerGroups));
    }


    partial void OnKillSwitchActiveChanged(bool value)
    {
        // Like a status change, either direction of the kill switch bumps the refresh generation,
        // so an in-flight public IP result is invalidated.
        Interlocked.Increment(ref _publicIpRefreshGeneration);
        // Latencies are invalidated only when the kill switch turns on.
        if (value) InvalidateServerLatencies(false);
        OnPropertyChanged(nameof(ShowKillSwitchRecovery));
        NotifyBlockedState();
    }


    partial void OnIsReestablishingChanged(bool value)
    {
        NotifyBlockedState();
        NotifyConnectionPresentation();
    }


    partial void OnKillSwitchEnabledChanged(bool value)
    {
        _ = UpdateSetting(s => s.KillSwitchEnabled = value);
        PersistSetting(nameof(KillSwitchEnabled), value);
        OnPropertyChanged(nameof(KillSwitchSubtitle));
        OnPropertyChanged(nameof(ShowSplitTunnelKillSwitchWarning));
    }

    partial void OnAllowLanAccessChanged(bool value)
    {
        PersistSetting(nameof(AllowLanAccess), value);

        // LAN access is handed straight to the tunnel object rather than marking the tunnel for
        // reconnection, and it is not sent to the account.
        _tunnel.AllowLanAccess = value;
    }


    partial void OnTrafficPaddingEnabledChanged(bool value)
    {
        // While _adoptingServerSettings is set, the account copy is not updated, but the local
        // copy still is.
        if (!_adoptingServerSettings) _ = UpdateSetting(s => s.TrafficPaddingEnabled = value);
        PersistSetting(nameof(TrafficPaddingEnabled), value);
        OnPropertyChanged(nameof(IsTrafficPaddingActive));
        // A live tunnel is only flagged here; nothing is re-applied until the flag is acted on.
        if (IsConnected) MarkTunnelSettingsChanged();
    }


    partial void OnObfuscationEnabledChanged(bool value)
    {
        if (!_adoptingServerSettings) _ = UpdateSetting(s => s.ObfuscationEnabled = value);
        PersistSetting(nameof(ObfuscationEnabled), value);
        if (VpnStatus == VpnStatus.Connected) MarkTunnelSettingsChanged();
        OnPropertyChanged(nameof(IsObfuscationActive));
    }


    partial void OnCustomDnsServerChanged(string? value)
    {
        var trimmed = value?.Trim();
        if (!string.IsNullOrEmpty(trimmed) && !System.Net.IPAddress.TryParse(trimmed, out _))
        {
            CustomDnsError = "Enter a valid IPv4 or IPv6 address";
        }
        else
        {
            CustomDnsError = null;
            // _applyingDnsDraft suppresses both the account save and the local save, yet the error
            // is still cleared and a live tunnel is still flagged.
            if (!_applyingDnsDraft)
            {
                if (!_adoptingServerSettings) _ = UpdateSetting(s => s.CustomDnsServer = trimmed ?? "");
                PersistSetting(nameof(CustomDnsServer), trimmed ?? "");
            }
            if (VpnStatus == VpnStatus.Connected) MarkTunnelSettingsChanged();
        }
        // These are raised for valid and invalid input alike.
        OnPropertyChanged(nameof(DnsProvider));
        OnPropertyChanged(nameof(DnsSubtitle));
        OnPropertyChanged(nameof(IsCustomDnsSelected));
        OnPropertyChanged(nameof(IsDnsBlockingOverridden));
    }


    partial void OnSplitTunnelEnabledChanged(bool value)
    {
        // Setting SplitTunnelEnabled back to false below re-enters this hook, and this flag makes
        // that nested call return at once.
        if (_revertingSplitTunnelEnabled) return;
        // With the app driver active, toggling the master switch toggles app tunnelling with it.
        if (SplitTunnelAppsAvailable || !value) SplitTunnelAppsEnabled = value;
        // Refuse the switch when app tunnelling was declined.
        if (value && SplitTunnelAppsAvailable && !SplitTunnelAppsEnabled)
        {
            // Example: the driver is available and the user turns the switch on.
            // SplitTunnelAppsEnabled is set true above, its hook shows the driver prompt, and
            // Cancel reverts it to false. This branch then flips the master switch back off
            // without saving anything.
            _revertingSplitTunnelEnabled = true;
            SplitTunnelEnabled = false;
            _revertingSplitTunnelEnabled = false;
            return;
        }
        // Reached only when the switch change stands, whether it was turned on with apps enabled
        // or turned off.
        _ = UpdateSetting(s => s.SplitTunnelEnabled = value);
        PersistSetting(nameof(SplitTunnelEnabled), value);
        if (VpnStatus == VpnStatus.Connected) MarkTunnelSettingsChanged();
        OnPropertyChanged(nameof(IsSplitTunnelActive));
        OnPropertyChanged(nameof(ShowSplitTunnelKillSwitchWarning));
        OnPropertyChanged(nameof(ShowSplitTunnelApps));
        OnPropertyChanged(nameof(CanPickSplitTunnelApps));
    }


    partial void OnSplitTunnelModeChanged(string value)
    {
        _ = UpdateSetting(s => s.SplitTunnelMode = value);
        PersistSetting(nameof(SplitTunnelMode), value);
        // A mode change matters to a live tunnel only while split tunnelling is on.
        if (VpnStatus == VpnStatus.Connected && SplitTunnelEnabled) MarkTunnelSettingsChanged();
        OnPropertyChanged(nameof(ShowSplitTunnelKillSwitchWarning));
    }


    partial void OnSplitTunnelAppsExpandedChanged(bool value)
    {
        // The apps and routes panels are mutually exclusive. Opening one closes the other, whose
        // own hook then refreshes its list without reopening anything.
        if (value) SplitTunnelRoutesExpanded = false;
        RefreshVisibleSplitTunnelApps();
    }


    partial void OnSplitTunnelRoutesExpandedChanged(bool value)
    {
        if (value) SplitTunnelAppsExpanded = false;
        RefreshVisibleSplitTunnelRoutes();
    }


    partial void OnSplitTunnelAppsAvailableChanged(bool value)
    {
        // _splitTunnelAppsOffForMissingDriver records that the app switch was turned off here and
        // not by the user, so only that case is restored when the driver returns.
        if (!value && SplitTunnelAppsEnabled)
        {
            // No driver means no filter list, so nothing gets tunnelled while the UI shows covered.
            _revertingSplitTunnelApps = true;
            // The guard makes OnSplitTunnelAppsEnabledChanged return before it persists or pushes
            // this forced off state.
            SplitTunnelAppsEnabled = false;
            _revertingSplitTunnelApps = false;
            _splitTunnelAppsOffForMissingDriver = true;
        }
        else if (value && _splitTunnelAppsOffForMissingDriver)
        {
            _splitTunnelAppsOffForMissingDriver = false;
            // The driver is back, so app tunnelling is restored while the master switch is on.
            if (SplitTunnelEnabled)
            {
                // Re-enabling under the guard skips both the driver prompt and PersistSetting, so
                // PushSplitTunnelApps is called here directly.
                _revertingSplitTunnelApps = true;
                SplitTunnelAppsEnabled = true;
                _revertingSplitTunnelApps = false;
                PushSplitTunnelApps();
            }
        }
        // The visible list and dependent flags refresh whichever branch ran, including neither.
        RefreshVisibleSplitTunnelApps();
        OnPropertyChanged(nameof(CanPickSplitTunnelApps));
        OnPropertyChanged(nameof(HasSplitTunnelApps));
        OnPropertyChanged(nameof(SplitTunnelToggleCaption));
        OnPropertyChanged(nameof(ShowSplitTunnelKillSwitchWarning));
        OnPropertyChanged(nameof(IsSplitTunnelActive));
    }


    partial void OnSplitTunnelAppsEnabledChanged(bool value)
    {
        // A guarded set returns before anything is saved or pushed.
        if (_revertingSplitTunnelApps) return;
        // The prompt appears only while _splitTunnelDriverNoticeAcknowledged is false, and that
        // flag is set only after OK.
        if (value && !_splitTunnelDriverNoticeAcknowledged)
        {
            var result = MessageBox.Show(
                "Split tunneling uses the VeldaLia system driver, which ships with the app but stays inactive until you switch this on.\n\n" +
                "Turning it on loads the driver into Windows. Turning it back off removes it again, so it is only on your system while you use the feature.\n\n" +
                "Enable split tunneling?",
                "Enable split tunneling", MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (result != MessageBoxResult.OK)
            {
                // Cancel or closing the box reverts the switch under the guard, so the refusal is
                // neither saved nor pushed. OnSplitTunnelEnabledChanged then sees false and backs
                // out.
                _revertingSplitTunnelApps = true;
                SplitTunnelAppsEnabled = false;
                _revertingSplitTunnelApps = false;
                return;
            }
            _splitTunnelDriverNoticeAcknowledged = true;
        }
        PersistSetting(nameof(SplitTunnelAppsEnabled), value);
        PushSplitTunnelApps();
        OnPropertyChanged(nameof(ShowSplitTunnelKillSwitchWarning));
    }


    partial void OnDnsBlockingEnabledChanged(bool value)
    {
        // The save runs unawaited, and only when the change is neither a revert nor adopted from
        // the server and a user is logged in.
        if (!_revertingDnsBlocking && !_adoptingServerSettings && IsLoggedIn)
            _ = SaveDnsBlockingAsync(value);
        // Adopted server values do not mark the tunnel, but a _revertingDnsBlocking change still
        // does.
        if (!_adoptingServerSettings && VpnStatus == VpnStatus.Connected) MarkTunnelSettingsChanged();
        OnPropertyChanged(nameof(IsDnsBlockingOverridden));
        OnPropertyChanged(nameof(IsDnsBlockingActive));
    }


    partial void OnAutoConnectModeChanged(string value)
    {
        // With the feature off, the new mode is neither sent nor persisted.
        if (!AutoConnectFeatureEnabled) return;
        // Example: "Always" gives enabled true with mode key "always", and Off gives enabled false
        // with an empty key. The registry keeps the raw value with its original casing.
        var enabled = value != TrayAutoConnect.Off;
        var modeKey = value == TrayAutoConnect.Off ? "" : value.ToLowerInvariant();
        _ = UpdateSetting(s => { s.AutoConnect = enabled; s.AutoConnectMode = modeKey; });
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(VeldaLia.Services.LocalSettings.KeyPath);
            key?.SetValue("AutoConnectMode", value, RegistryValueKind.String);
        }
        catch { }
        OnPropertyChanged(nameof(ShowTrustedNetworksSection));
    }


    partial void OnLaunchAtLoginChanged(bool value)
    {
        try
        {
            // Failures are logged instead of thrown, so the toggle can read on while the login
            // entry was not changed.
            if (value) LaunchAtLoginEntry.Enable(); else LaunchAtLoginEntry.Disable();
        }
        catch (Exception ex)
        {
            Logger.Warn("LaunchAtLogin " + (value ? "enable" : "disable") + " failed: " + ex.Message);
        }
    }


    partial void OnStartMinimizedChanged(bool value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(VeldaLia.Services.LocalSettings.KeyPath);
            // Stored as DWord 1 or 0, with failures ignored.
            key?.SetValue("StartMinimized", value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }


    partial void OnAlertThroughFocusAssistChanged(bool value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(VeldaLia.Services.LocalSettings.KeyPath);
            key?.SetValue("AlertThroughFocusAssist", value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
        // Windows owns this switch. Turning it on from here just opens where Windows keeps it.
        if (!value) return;
        // Launch failures are swallowed; the stored value is already written either way.
        try { Process.Start(new ProcessStartInfo("ms-settings:quiethours") { UseShellExecute = true }); } catch { }
    }


    partial void OnNotificationsEnabledChanged(bool value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(VeldaLia.Services.LocalSettings.KeyPath);
            key?.SetValue("NotificationsEnabled", value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }


    partial void OnIsSidebarCollapsedChanged(bool value)
    {
        // Persisted under "SidebarCollapsed", not the property name.
        PersistSetting("SidebarCollapsed", value);
    }

    /// Tracks the window width. Leaving wide layout tucks the panel away.

    partial void OnIsWideLayoutChanged(bool value)
    {
        // Only narrowing with the panel open collapses it, and widening never expands it again.
        // The collapse is persisted by OnIsSidebarCollapsedChanged.
        if (!value && IsPanelOpen) IsSidebarCollapsed = true;
    }


    partial void OnThemeModeChanged(string value)
    {
        // The theme is applied only when the current application is an App. The status brushes are
        // re-raised so bindings pick up values from the new theme.
        if (System.Windows.Application.Current is App app) app.SetTheme(value);
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(VeldaLia.Services.LocalSettings.KeyPath);
            key?.SetValue("ThemeMode", value, RegistryValueKind.String);
        }
        catch { }
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(StatusIconBrush));
        OnPropertyChanged(nameof(StatusButtonBrush));
        OnPropertyChanged(nameof(StatusHaloBrush));
        OnPropertyChanged(nameof(StatusCoreBrush));
        OnPropertyChanged(nameof(StatusShadow));
    }


    partial void OnPublicIpCountryChanged(string value)
    {
        OnPropertyChanged(nameof(MapLocationCode));
        OnPropertyChanged(nameof(IsMapVisible));
    }


    partial void OnUpdateRequiredChanged(bool value)
    {
        // Clearing the flag re-arms the automatic update and removes the alert.
        if (!value)
        {
            _updateRequiredHandled = false;
            TunnelAlerts.Clear(TunnelAlertKind.UpdateRequired);
            return;
        }
        TunnelAlerts.Show(
            TunnelAlertKind.UpdateRequired,
            "Update VeldaLia",
            "This version is older than the minimum the service accepts. Connecting will stop working until you update.",
            NotificationIcon.Warning);
        // The alert is shown on each true transition, but _updateRequiredHandled limits the
        // unawaited install to once until the flag is cleared.
        if (_updateRequiredHandled) return;
        _updateRequiredHandled = true;
        Logger.Warn("UpdateRequired flipped, starting in-app update");
        _ = InstallUpdateCommand.ExecuteAsync(null);
    }


    partial void OnAccountChanged(AccountInfo? value)
    {
        // Any role other than "superadmin", or no account at all, clears admin state.
        if (value?.Role != "superadmin") ClearAdminState();
        IsFreeTier = value?.IsFreeTier ?? false;
        OnPropertyChanged(nameof(PlanDisplayName));
        OnPropertyChanged(nameof(SubscriptionPlan));
        NotifySubscriptionChanged();
        OnPropertyChanged(nameof(IsAccountLoaded));
        OnPropertyChanged(nameof(IsSuperAdmin));
        Is2FAEnabled = value?.TotpActive ?? false;
        HasRecovery = value?.HasRecovery ?? false;
        // Passkeys are loaded only when an account is present.
        if (value != null) _ = LoadPasskeysAsync();

        // Sync auto-connect settings from account (server is source of truth)
        if (AutoConnectFeatureEnabled && value?.Settings is { } s)
        {
            // Example: AutoConnect true with mode "ALWAYS" gives "Always", true with any other or
            // null mode gives "WiFi", and false gives Off.
            var mode = s.AutoConnect
                ? (s.AutoConnectMode?.ToLowerInvariant() == "always" ? "Always" : "WiFi")
                : TrayAutoConnect.Off;
            if (mode != AutoConnectMode)
            {
                _autoConnectMode = mode; // set backing field directly to skip the UpdateSetting in setter
                OnPropertyChanged(nameof(AutoConnectMode));
                OnPropertyChanged(nameof(ShowTrustedNetworksSection));
                // Only the account update is skipped, so the adopted mode is still persisted
                // locally.
                PersistSetting(nameof(AutoConnectMode), mode);
            }
        }

        // Merge server-side favorites (union with locals)
        var serverFavs = value?.Settings?.FavoriteServers;
        // Favorites are merged as a union: server ids missing locally are added and none are
        // removed. An empty or missing server list writes nothing.
        if (serverFavs != null && serverFavs.Count > 0)
        {
            foreach (var id in serverFavs)
            {
                if (!FavoriteServerIds.Contains(id)) FavoriteServerIds.Add(id);
            }
            PersistFavorites();
        }
    }


    partial void OnBillingChanged(BillingStatus? value)
    {
        OnPropertyChanged(nameof(SubscriptionPlan));
        OnPropertyChanged(nameof(PlanDisplayName));
        NotifySubscriptionChanged();
    }


    partial void OnIsLoadingServersChanged(bool value)
    {
        NotifyConnectionPresentation();
    }


    /// <summary>
    /// Filter and sort choices are persisted locally only.
    /// </summary>
    partial void OnServerFilterOptionChanged(string value)
    {
        PersistSetting(nameof(ServerFilterOption), value);
    }


    partial void OnServerSortOptionChanged(string value)
    {
        PersistSetting(nameof(ServerSortOption), value);
    }


    partial void OnIsCancellingChanged(bool value)
    {
        NotifyConnectionPresentation();
    }


    /// <summary>
    /// Both the unmasked and the masked egress forms depend on this value.
    /// </summary>
    partial void OnEgressIPChanged(string? value)
    {
        OnPropertyChanged(nameof(UnmaskedEgressIpDisplay));
        OnPropertyChanged(nameof(EgressIpDisplay));
        OnPropertyChanged(nameof(IpRowValue));
    }


    partial void OnTunnelIPChanged(string? value)
    {
        OnPropertyChanged(nameof(TunnelIpDisplay));
    }


    partial void OnPqEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(PqWarningVisible));
        RecomputePqStatus();
    }


    partial void OnPqActiveChanged(bool value)
    {
        // The protocol text is recomputed only while connected; otherwise only the post-quantum
        // status is.
        if (VpnStatus == VpnStatus.Connected) Protocol = ComputeProtocolDisplay();
        RecomputePqStatus();
    }


    partial void OnNeedsReconnectChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowReconnectInSettings));
        NotifyConnectionPresentation();
    }


    partial void OnTotpSetupUriChanged(string? value)
    {
        OnPropertyChanged(nameof(TotpQrImage));
    }


    partial void OnTwoFAMessageChanged(string? value)
    {
        // Any running hide timer is stopped and disposed first, so each new message gets a fresh
        // 10 second window. Error messages and null get no timer and stay until replaced.
        _twoFAMessageTimer?.Stop();
        _twoFAMessageTimer?.Dispose();
        _twoFAMessageTimer = null;
        if (value != null && !TwoFAMessageIsError)
        {
            _twoFAMessageTimer = new System.Timers.Timer(10000);
            // Elapsed fires once on a thread-pool thread, so clearing is marshalled onto the UI
            // dispatcher. Setting null re-enters this hook, which only tears the timer down.
            _twoFAMessageTimer.Elapsed += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() => TwoFAMessage = null);
            _twoFAMessageTimer.AutoReset = false;
            _twoFAMessageTimer.Start();
        }
    }


    partial void OnIsLoadingPasskeysChanged(bool value)
    {
        OnPropertyChanged(nameof(HasNoPasskeys));
    }


    /// <summary>
    /// Error, recovery, detail server, servers error and session-ending changes each only need the
    /// connection presentation refreshed.
    /// </summary>
    partial void OnErrorChanged(string? value)
    {
        NotifyConnectionPresentation();
    }


    partial void OnIsRecoveringChanged(bool value)
    {
        NotifyConnectionPresentation();
    }


    partial void OnIsIpRevealedChanged(bool value)
    {
        // The reveal toggle switches every IP display between masked and plain, so all of them are
        // re-raised.
        OnPropertyChanged(nameof(PublicIpDisplay));
        OnPropertyChanged(nameof(IpRowValue));
        OnPropertyChanged(nameof(TunnelIpDisplay));
        OnPropertyChanged(nameof(EgressIpDisplay));
    }


    partial void OnDetailServerChanged(ServerInfo? value)
    {
        NotifyConnectionPresentation();
    }


    partial void OnServersErrorChanged(string? value)
    {
        NotifyConnectionPresentation();
    }


    partial void OnIsEndingSessionChanged(bool value)
    {
        NotifyConnectionPresentation();
    }
}
