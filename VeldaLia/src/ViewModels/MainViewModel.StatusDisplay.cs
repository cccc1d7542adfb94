/*
 * Turns connection, account, billing and post-quantum state into the text, flags, brushes and
 * effects that the main window, the desktop widget and the map card bind to. It also carries three
 * actions: recording recent server picks, installing a client update, and re-attaching the view to
 * a tunnel that was already up. Nearly every property here is computed on each read with no
 * backing field, so nothing refreshes by itself. The Notify… and Recompute… helpers raise
 * PropertyChanged for the group of names that depend on one piece of state, and callers must
 * invoke the matching helper after that state changes. Colors are looked up from application
 * resource keys at read time and returned as new frozen brushes, so re-raising a name is enough to
 * pick up a new scheme. Registry values under the local settings key carry the recent list and the
 * saved connected server id between runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using QRCoder;
using VeldaLia.Core;
using VeldaLia.Models;
using VeldaLia.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace VeldaLia.ViewModels;

public partial class MainViewModel
{
    /// <summary>Record this pick (plain id, never credential-bearing) and persist.</summary>
    private void AddRecentServer(string serverId)
    {
        // Off the UI thread the call queues itself on the dispatcher and returns at once, so the
        // list edit and the change notifications below run on the dispatcher thread. The caller
        // returns before the pick is recorded. With no running application the dispatcher is null
        // and the work runs inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => AddRecentServer(serverId));
            return;
        }
        // The lock covers both the list edit and the registry write, so the stored string matches
        // the list at that moment.
        lock (_recentServersLock)
        {
            // Every existing copy is removed so the id appears only once. For example, [b, a, c]
            // with pick a becomes [b, c], then [a, b, c] after the insert.
            while (RecentServerIds.Contains(serverId))
            {
                RecentServerIds.Remove(serverId);
            }

            RecentServerIds.Insert(0, serverId);
            // Keeps the five most recent picks. A sixth distinct pick drops the oldest entry at
            // the end.
            while (RecentServerIds.Count > 5)
            {
                RecentServerIds.RemoveAt(RecentServerIds.Count - 1);
            }

            try
            {
                // CreateSubKey opens the key or creates it if absent. The list is stored as one
                // comma-joined string, for example "a,b,c".
                using var key = Registry.CurrentUser.CreateSubKey(VeldaLia.Services.LocalSettings.KeyPath);
                key?.SetValue("RecentServerIds",
                    string.Join(",", RecentServerIds),
                    RegistryValueKind.String);
            }
            catch
            {
                // persistence is best-effort; the in-memory list still roams
            }
        }

        // These derived properties read the list, so they are raised only after the lock is
        // released and the list is final.
        OnPropertyChanged(nameof(RecentServers));
        OnPropertyChanged(nameof(RecentServersTop3));
        OnPropertyChanged(nameof(HasRecentServers));
    }

    /// <summary>
    /// Downloads and verifies the update, launches the installer, and quits.
    /// Anything that fails opens the download page instead.
    /// </summary>
    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        // Re-entry guard: a second trigger while an install is running does nothing. The flag is
        // cleared in finally on every path.
        if (IsInstallingUpdate)
        {
            return;
        }

        var latestVersion = _latestClientVersion;
        // Without a known latest version there is nothing to fetch, so the browser page is opened
        // instead.
        if (string.IsNullOrEmpty(latestVersion))
        {
            OpenDownloadPage();
            return;
        }

        IsInstallingUpdate = true;
        UpdateInstallError = null;
        UpdateProgressPercent = 0;
        UpdateStatusText = "Preparing update…";

        try
        {
            // Progress<T> captures the synchronization context it was created on. Reports from the
            // download are therefore posted back to that thread before the bound properties are
            // set.
            var progress = new Progress<VeldaLia.Services.UpdateProgress>(p =>
            {
                UpdateProgressPercent = p.Percent;
                UpdateStatusText = p.Message;
            });

            // The running version is formatted as major.minor.build. It falls back to "1.0.0" when
            // the assembly carries no version.
            var running = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            // The verified result is disposable. The using block keeps it alive until the
            // installer has been launched and the quit has been awaited.
            using (var verified = await _updateService.DownloadAndVerifyAsync(
                       latestVersion,
                       _latestInstallerSha256,
                       running,
                       progress))
            {
                UpdateStatusText = "Launching installer…";
                VeldaLia.Services.UpdateService.LaunchInstaller(verified.Path, silent: false);
                await Task.Delay(500);
                // The app only quits when the current application is this App type. Otherwise the
                // client stays open while the installer runs.
                if (Application.Current is App app)
                {
                    await app.QuitAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from download, verification, launch or quit lands here. It is logged,
            // shown as a user-facing error, and the download page is opened as the fallback.
            VeldaLia.Services.Logger.Warn($"In-app update failed: {ex.Message}");
            UpdateInstallError = "Automatic update failed, opening the download page.";
            OpenDownloadPage();
        }
        finally
        {
            // Cleared on success and on failure alike, so the command can run again.
            IsInstallingUpdate = false;
        }
    }

    private static void OpenDownloadPage()
    {
        try
        {
            // UseShellExecute hands the URL to the default browser. A launch failure is only
            // logged and never propagates to the caller.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vpn-vendor.example/vpn/download/windows",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            VeldaLia.Services.Logger.Warn($"Open download page failed: {ex.Message}");
        }
    }

    // Display plan.
    public string SubscriptionPlan =>
        Billing?.Plan != null ? FormatPlanName(Billing.Plan) :
        Account?.DravetraPlan == "pro" ? "Dravetra Pro" :
        Account?.Subscription is not null ? FormatPlanName(Account.Subscription.Plan) :
        "Free";

    /// <summary>
    /// The account flags are checked first. Billing counts only when its status is exactly "active"
    /// or "trialing".
    /// </summary>
    public bool IsSubscriptionActive =>
        (Account?.HasActiveAccess == true || Account?.VpnAccess == true)
        || Billing?.Status is "active" or "trialing";

    public bool IsAccountLoaded => Account is not null;

    /// <summary>
    /// False until the account has loaded, so the locked state never shows before access is known.
    /// </summary>
    public bool IsPlusLocked => IsAccountLoaded && !IsSubscriptionActive;
    /// <summary>
    /// Null when SubscriptionManagement.Displayed finds nothing to show. Otherwise it is the
    /// summary computed against the current UTC time.
    /// </summary>
    public string? SubscriptionSummary =>
        SubscriptionManagement.Displayed(Account, Billing) is { } shown
            ? SubscriptionManagement.Summary(shown, DateTime.UtcNow)
            : null;
    /// <summary>
    /// The manage entry also shows for an inactive subscription, as long as a summary exists for
    /// it.
    /// </summary>
    public bool ShowManageSubscription => IsSubscriptionActive || SubscriptionSummary is not null;

    /// <summary>
    /// What the Settings button should do with this subscription.
    /// </summary>
    public SubscriptionManagement ManageSubscription => SubscriptionManagement.For(Account?.Subscription, Billing);

    /// <summary>
    /// Call this after Account or Billing changes, because each listed property reads them and has
    /// no field of its own.
    /// </summary>
    private void NotifySubscriptionChanged()
    {
        foreach (var name in new[] { nameof(IsSubscriptionActive), nameof(IsPlusLocked), nameof(SubscriptionSummary), nameof(ShowManageSubscription), nameof(ManageSubscription) })
        {
            OnPropertyChanged(name);
        }
    }

    private static string FormatPlanName(string plan)
    {
        // Splits on underscores and capitalizes the first letter of each piece. For example,
        // "family_plus" becomes "Family Plus". Empty pieces from doubled underscores stay empty.
        return string.Join(" ", plan.Split('_').Select(w =>
            string.IsNullOrEmpty(w) ? w : char.ToUpper(w[0]) + w[1..]));
    }
    /// <summary>
    /// Connecting and Disconnecting make both of these flags false.
    /// </summary>
    public bool IsConnected => VpnStatus == VpnStatus.Connected;
    public bool IsDisconnected => VpnStatus == VpnStatus.Disconnected;
    /// <summary>
    /// Any status not listed, Disconnected included, shows as "Disconnected".
    /// </summary>
    public string VpnStatusText => VpnStatus switch
    {
        VpnStatus.Connected => "Connected",
        VpnStatus.Connecting => "Connecting",
        VpnStatus.Disconnecting => "Disconnecting",
        _ => "Disconnected"
    };


    public string StatusTitle => VpnStatus switch
    {
        VpnStatus.Connected => "Tunnel Active",
        VpnStatus.Connecting => "Establishing Tunnel",
        VpnStatus.Disconnecting => "Disconnecting",
        _ => "Tunnel Inactive"
    };

    /// Encryption phrasing mirrors the actual tunnel. A classical tunnel must
    /// not claim post-quantum.
    public string StatusSubtitle => VpnStatus switch
    {
        VpnStatus.Connected => PqActive ? "POST-QUANTUM TUNNEL ACTIVE" : "ENCRYPTED TUNNEL ACTIVE",
        VpnStatus.Connecting => PqEnabled ? "POST-QUANTUM HANDSHAKE..." : "SECURING CONNECTION...",
        VpnStatus.Disconnecting => "CLEANING SESSION...",
        _ => "SYSTEM EXPOSED, TRAFFIC UNENCRYPTED"
    };

    // Status pill: icon + label + colors. Connected is positive green/ghost-green,
    // held (kill switch / egress check) is warning amber, disconnected is danger/ghost.
    public string StatusPillText => VpnStatus switch
    {
        VpnStatus.Connected when IsTrafficHeld => "NO INTERNET",
        VpnStatus.Connected => "PROTECTED",
        VpnStatus.Connecting when IsReestablishing => "RECONNECTING",
        VpnStatus.Connecting => "CONNECTING",
        VpnStatus.Disconnecting => "STOPPING",
        _ when IsBlocked => "BLOCKED",
        _ => "UNPROTECTED"
    };

    /// <summary>
    /// Follows the same precedence as StatusPillText. Held traffic turns a Connected state amber,
    /// and IsBlocked is checked only when the status is none of the three listed states.
    /// </summary>
    public Brush StatusPillBrush => VpnStatus switch
    {
        VpnStatus.Connected when IsTrafficHeld => WarningYellow,
        VpnStatus.Connected => SecureGreen,
        VpnStatus.Connecting or VpnStatus.Disconnecting => WarningYellow,
        _ when IsBlocked => GetBrush("AccentDangerBrush"),
        _ => GetBrush("TextTertiaryBrush")
    };

    /// <summary>
    /// The background for the pill, chosen case for case with StatusPillBrush.
    /// </summary>
    public Brush StatusPillBgBrush => VpnStatus switch
    {
        VpnStatus.Connected when IsTrafficHeld => GetBrush("AccentWarningOverlayBrush"),
        VpnStatus.Connected => GetBrush("AccentSecondaryOverlayBrush"),
        VpnStatus.Connecting or VpnStatus.Disconnecting => GetBrush("AccentWarningOverlayBrush"),
        _ when IsBlocked => GetBrush("AccentDangerGlowBrush"),
        _ => SurfaceAlt
    };

    // Per-state status icon (Fluent Segoe MDL2 glyphs available in WPF).
    // Connected = secure tunnel -> lock, Connecting/Disconnecting = refresh,
    // Disconnected = exposed -> warning shield.
    public string StatusIcon => VpnStatus switch
    {
        VpnStatus.Connected => "\uE72E", // lock
        VpnStatus.Connecting => "\uE711", // refresh
        VpnStatus.Disconnecting => "\uE711", // refresh
        _ => "\uE7E8" // warning shield
    };

    // Padlock as a crisp vector path (no emoji font needed). Draws in the
    // foreground brush, so it inherits the white control-foreground.
    public Geometry? StatusIconGeometry => VpnStatus == VpnStatus.Connected ? LockGeometry : null;

    // Hide the Fluent glyph when the vector lock is shown; the shield glyph still
    // shows while disconnected / connecting.
    public Visibility StatusGlyphVisibility =>
        VpnStatus == VpnStatus.Connected ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Disconnecting falls through to "Connect VPN", the same as the idle state.
    /// </summary>
    public string OrbActionName => VpnStatus switch
    {
        VpnStatus.Connecting => "Cancel connection",
        VpnStatus.Connected => "Disconnect VPN",
        _ => "Connect VPN"
    };

    /// <summary>
    /// Matches the pill colors, except that the idle, unblocked state uses secondary text instead
    /// of tertiary.
    /// </summary>
    public Brush StatusBrush => VpnStatus switch
    {
        VpnStatus.Connected when IsTrafficHeld => WarningYellow,
        VpnStatus.Connected => SecureGreen,
        VpnStatus.Connecting or VpnStatus.Disconnecting => WarningYellow,
        _ when IsBlocked => GetBrush("AccentDangerBrush"),
        _ => GetBrush("TextSecondaryBrush")
    };

    /// <summary>
    /// Has no blocked case; every idle state uses the primary accent.
    /// </summary>
    public Brush StatusIconBrush => VpnStatus switch
    {
        VpnStatus.Connected when IsTrafficHeld => WarningYellow,
        VpnStatus.Connected => SecureGreen,
        VpnStatus.Connecting or VpnStatus.Disconnecting => WarningYellow,
        _ => GetBrush("AccentPrimaryBrush")
    };

    /// <summary>
    /// Placeholder texts stand in for the name when nothing is selected.
    /// </summary>
    public string ServerName => SelectedServer?.City ?? "Select Server";

    public string ServerCountry => SelectedServer?.Location ?? "Tap to choose";

    public string ServerFlag => SelectedServer?.Flag ?? "🌐";
    public string ServerLocation => SelectedServer?.Location ?? "";
    /// <summary>
    /// The country part is upper-cased, for example "Oslo, NORWAY".
    /// </summary>
    public string ServerLocationDisplay =>
        SelectedServer != null ? $"{SelectedServer.City}, {SelectedServer.Location.ToUpperInvariant()}" : "No server selected";

    /// Widget mirrors the CONNECTED server when a tunnel is active
    public string? ActiveServerId => ConnectedServer?.Id ?? SelectedServer?.Id;
    /// <summary>
    /// The connected server wins, then the selection, else an empty string.
    /// </summary>
    public string ActiveServerLocation => ConnectedServer?.Location ?? SelectedServer?.Location ?? "";
    /// <summary>
    /// An auto-picked server's name is hidden only while disconnected. A manual pick always shows.
    /// </summary>
    public bool ShowsServerName => SelectedServer is not null && (!IsAutoSelectedServer || !IsDisconnected);
    public bool HasManualServer => SelectedServer is not null && !IsAutoSelectedServer;
    /// <summary>
    /// Clearing is allowed only for a manual pick while the tunnel is fully disconnected.
    /// </summary>
    public bool CanClearServer => HasManualServer && IsDisconnected;
    public bool IsConnecting => VpnStatus == VpnStatus.Connecting;
    public bool IsDisconnecting => VpnStatus == VpnStatus.Disconnecting;
    public bool IsTransitioning => IsConnecting || IsDisconnecting;
    /// <summary>
    /// True only when blocking is on and a non-blank custom DNS server is also set.
    /// </summary>
    public bool IsDnsBlockingOverridden => DnsBlockingEnabled && !string.IsNullOrWhiteSpace(CustomDnsServer);
    /// <summary>
    /// The _active… flags record what the live tunnel was built with. These chips read them only
    /// while connected, so settings edited after connecting do not change them.
    /// </summary>
    public bool IsTrafficPaddingActive => IsConnected && _activeTrafficPadding;
    public bool IsObfuscationActive => IsConnected && _activeObfuscation;
    public bool IsDnsBlockingActive => IsConnected && _activeDnsBlocking;
    /// <summary>
    /// Apps count only when app-based split tunnelling is available. Enabled with no routes and
    /// apps present but unavailable gives false.
    /// </summary>
    public bool IsSplitTunnelActive => IsConnected && SplitTunnelEnabled && (SplitTunnelRoutes.Count > 0 || (SplitTunnelAppsAvailable && SplitTunnelApps.Count > 0));
    public string AuthButtonText => IsRegisterMode ? "Create Account" : "Sign In";

    /// <summary>
    /// Reconcile with a tunnel that was already running before this window
    /// existed. Only repairs *shown* selection — never picks a server.
    /// </summary>
    internal void AdoptSavedConnectedServer()
    {
        // Runs only while connected with no server attached. Once ConnectedServer is set, repeated
        // calls return at once.
        if (VpnStatus != VpnStatus.Connected || ConnectedServer is not null)
        {
            return;
        }

        // Chips restore from the same sidecar that resolves the server, so
        // an adopted tunnel's features agree with the tunnel.
        _activeDnsBlocking = _tokens.ActiveDnsBlocking == true;
        // Comparing to true turns an unknown (null) sidecar value into false.
        _activeObfuscation = _tokens.ActiveObfuscation == true;
        _activeTrafficPadding = _tokens.ActiveTrafficPadding == true;
        OnPropertyChanged(nameof(IsDnsBlockingActive));
        OnPropertyChanged(nameof(IsObfuscationActive));
        OnPropertyChanged(nameof(IsTrafficPaddingActive));

        // The registry is read only while the cached id is null. Once a value is found, later
        // calls reuse it.
        _savedConnectedServerId ??= ReadSavedConnectedServerId();
        if (string.IsNullOrEmpty(_savedConnectedServerId))
        {
            return;
        }

        // If Servers is not loaded yet, or does not hold the id, nothing changes. A later call
        // after the list loads can still resolve it.
        var match = Servers.FirstOrDefault(s => s.Id == _savedConnectedServerId);
        if (match is null)
        {
            return;
        }

        ConnectedServer = match;
        // An existing selection is kept; only an empty selection is filled.
        SelectedServer ??= match;
        VeldaLia.Services.Logger.Info($"Adopted tunnel resolved to {match.City} from the saved pick");
    }

    /// <summary>
    /// Returns null when the key or value is missing, when the value is not a string, or when
    /// registry access throws.
    /// </summary>
    private static string? ReadSavedConnectedServerId()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(VeldaLia.Services.LocalSettings.KeyPath);
            return key?.GetValue("ConnectedServerId") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Call after ConnectedServer or SelectedServer changes, since every listed property reads one
    /// or both.
    /// </summary>
    private void NotifyActiveServer()
    {
        OnPropertyChanged(nameof(ActiveServerId));
        OnPropertyChanged(nameof(ActiveServerLocation));
        OnPropertyChanged(nameof(ActiveServerLocationUpper));
        OnPropertyChanged(nameof(ActiveServerCity));
        OnPropertyChanged(nameof(ActiveServerCityDisplay));
        OnPropertyChanged(nameof(HasActiveServer));
        OnPropertyChanged(nameof(ShowsServerDetails));
        OnPropertyChanged(nameof(ShowsNoServerHint));
        OnPropertyChanged(nameof(MapInfoTitle));
    }

    /// <summary>
    /// Call after the selection or the auto-pick flag changes, because the hero and clear-button
    /// state read both.
    /// </summary>
    private void NotifyServerSelectionState()
    {
        NotifyConnectionPresentation();
        OnPropertyChanged(nameof(ShowsServerName));
        OnPropertyChanged(nameof(ShowsNoServerPick));
        OnPropertyChanged(nameof(HeroTitle));
        OnPropertyChanged(nameof(HasManualServer));
        OnPropertyChanged(nameof(CanClearServer));
    }
    /// <summary>
    /// The key is looked up at read time. A missing application, a missing key or a resource that
    /// is not a brush each yield a new gray brush.
    /// </summary>
    private static Brush GetBrush(string key) =>
        System.Windows.Application.Current?.Resources[key] as Brush ?? new SolidColorBrush(Colors.Gray);

    /// <summary>
    /// Re-fire every token-backed brush so the frozen brushes below are
    /// rebuilt from the active scheme.
    /// </summary>
    public void RefreshThemeBrushes()
    {
        // Each re-raised name makes its bindings read the getter again, and the getter calls
        // GetBrush against the current resources.
        foreach (var name in ThemedPropertyNames)
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// These are resolved on every access, not cached, so they follow a theme change.
    /// </summary>
    private static Brush SecureGreen => GetBrush("AccentSecondaryBrush");
    private static Brush WarningYellow => GetBrush("AccentWarningBrush");
    private static Brush SurfaceAlt => GetBrush("BgSurfaceAltBrush");

    public Brush StatusButtonBrush => VpnStatus switch
    {
        VpnStatus.Connected => SecureGreen,
        VpnStatus.Connecting or VpnStatus.Disconnecting => WarningYellow,
        _ => SurfaceAlt
    };

    /// Theme-token color per state.
    private Color StatusColor => VpnStatus switch
    {
        VpnStatus.Connected => SecureGreen,
        VpnStatus.Connecting or VpnStatus.Disconnecting => WarningYellow,
        _ => GetBrush("TextTertiaryBrush")
    } is SolidColorBrush ok ? ok.Color : Color.FromRgb(159, 166, 173);

    /// Soft radial halo behind the central orb, tinted by status color.
    public Brush StatusHaloBrush
    {
        get
        {
            // Alpha 38 of 255, about 15%, is held flat out to 60% of the radius and then fades to
            // fully transparent at the edge.
            var c = StatusColor;
            var halo = new RadialGradientBrush();
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(38, c.R, c.G, c.B), 0));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(38, c.R, c.G, c.B), 0.6));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1.0));
            // Freezing makes the brush immutable; each read builds a new one.
            halo.Freeze();
            return halo;
        }
    }

    /// Orb core fill gradient (lighter -> darker), tinted by status color.
    public Brush StatusCoreBrush
    {
        get
        {
            // Only Connected tints the core. Other states use the surface resources, with fixed
            // fallback colors when those are not solid brushes.
            Color inner, outer;
            if (VpnStatus == VpnStatus.Connected)
            {
                var c = StatusColor;
                inner = Color.FromArgb(64, c.R, c.G, c.B);
                outer = Color.FromArgb(26, c.R, c.G, c.B);
            }
            else
            {
                inner = (GetBrush("BgSurfaceAltBrush") as SolidColorBrush)?.Color ?? Color.FromRgb(20, 24, 27);
                outer = (GetBrush("BgSurfaceBrush") as SolidColorBrush)?.Color ?? Color.FromRgb(16, 19, 21);
            }
            // The gradient runs diagonally from the top-left corner (inner) to the bottom-right
            // corner (outer).
            var g = new LinearGradientBrush(inner, outer, new Point(0, 0), new Point(1, 1));
            g.Freeze();
            return g;
        }
    }

    /// Glow shadow under the orb, tinted by status color.
    public DropShadowEffect StatusShadow
    {
        get
        {
            var c = StatusColor;
            // In WPF a Direction of 270 points straight down, so with depth 5 the glow sits under
            // the orb.
            var s = new DropShadowEffect
            {
                Color = c, BlurRadius = 20, ShadowDepth = 5, Direction = 270, Opacity = 0.20
            };
            s.Freeze();
            return s;
        }
    }

    /// Desktop widget chrome colors.
    public Brush WidgetCardBorderBrush => VpnStatus == VpnStatus.Connected
        ? WithAlpha(GetBrush("AccentSecondaryBrush"), 0.20)
        : WithAlpha(GetBrush("BorderBrush"), 0.50);

    /// <summary>
    /// The alpha is 0.08 × 255 = 20.4, truncated to 20.
    /// </summary>
    public Brush WidgetPillTintBrush => TintOfStatus(0.08);

    /// <summary>
    /// The alpha is 0.10 × 255 = 25.5, truncated to 25.
    /// </summary>
    public Brush WidgetChipTintBrush => TintOfStatus(0.10);

    public string WidgetChipText => VpnStatus switch
    {
        VpnStatus.Connected => "ON",
        VpnStatus.Connecting or VpnStatus.Disconnecting => "...",
        _ => "OFF"
    };

    /// Widget protocol line carries the same post-quantum indicator as the
    /// full window, with real connected state.
    public string WidgetProtocolLabel => VpnStatus == VpnStatus.Connected
        ? (PqActive ? "WireGuard + Post-Quantum PSK · PQ" : "WireGuard · classical")
        : "WireGuard + Post-Quantum PSK";

    /// <summary>
    /// Purple means post-quantum is active, danger means connected with post-quantum off, and
    /// warning means it is enabled but not yet active. Idle states show purple.
    /// </summary>
    public Brush WidgetProtocolBrush => VpnStatus switch
    {
        VpnStatus.Connected when PqActive => GetBrush("AccentPurpleBrush"),
        VpnStatus.Connected when !PqEnabled => GetBrush("AccentDangerBrush"),
        VpnStatus.Connected => GetBrush("AccentWarningBrush"),
        _ => GetBrush("AccentPurpleBrush")
    };

    /// <summary>
    /// Precedence: the blocked message wins, then the idle hint, then the reconnect text, then the
    /// plain status text.
    /// </summary>
    public string WidgetIdleHint =>
        IsBlocked ? "Kill switch is blocking traffic. Click to reconnect"
        : VpnStatus == VpnStatus.Disconnected ? "Click to connect"
        : IsReestablishing ? "Reconnecting..."
        : VpnStatusText;

    public Brush WidgetIdleHintBrush => IsBlocked
        ? GetBrush("AccentDangerBrush")
        : GetBrush("TextTertiaryBrush");

    /// Map card title: live city (or a state message) in primary/danger color.
    public string MapInfoTitle
    {
        get
        {
            // IsBlocked overrides every status, Connected included.
            if (IsBlocked) return "Kill switch is blocking all traffic";
            if (VpnStatus == VpnStatus.Connected) return ActiveServerCityDisplay;
            if (VpnStatus == VpnStatus.Disconnecting) return "Disconnecting...";
            if (VpnStatus == VpnStatus.Connecting)
            {
                var verb = IsReestablishing ? "Reconnecting" : "Connecting";
                var city = ActiveServerCity;
                // For example, a reconnect to a known city gives "Reconnecting to Oslo". With no
                // city it gives "Reconnecting...".
                return city is { Length: > 0 } ? $"{verb} to {city}" : $"{verb}...";
            }
            return "Not connected";
        }
    }

    public Brush MapInfoTitleBrush => IsBlocked
        ? GetBrush("AccentDangerBrush")
        : GetBrush("TextPrimaryBrush");
    public string? ActiveServerCity => ConnectedServer?.City ?? SelectedServer?.City;
    public string ActiveServerLocationUpper => ActiveServerLocation.ToUpperInvariant();
    public bool HasActiveServer => ActiveServerId is not null;
    /// <summary>
    /// Falls back to "Connected" when connected with no known city, and to an empty string
    /// otherwise.
    /// </summary>
    public string ActiveServerCityDisplay =>
        ActiveServerCity is { Length: > 0 } city ? city : (IsConnected ? "Connected" : "");
    /// <summary>
    /// Connected still counts even when no server id resolves, as with an adopted tunnel whose pick
    /// was not found.
    /// </summary>
    public bool ShowsServerDetails => HasActiveServer || IsConnected;
    public bool ShowsNoServerHint => !ShowsServerDetails;

    /// Dashboard "no server picked" slot. Suppressed while a tunnel runs so the
    /// compact status pill does not share the hero with a hint about picking.
    public bool ShowsNoServerPick => !ShowsServerName && !IsConnected;

    /// Hero headline: the selected server's city wins; otherwise quick connect.
    public string HeroTitle => ShowsServerName ? ServerName : (IsConnected ? "Connected" : "Quick connect enabled");
    /// <summary>
    /// Alpha is (byte)(opacity × 255), truncated toward zero, and the RGB comes from the current
    /// status color.
    /// </summary>
    private Brush TintOfStatus(double opacity)
    {
        var color = StatusColor;
        var brush = new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A brush that is not solid loses its color and uses gray. For example, 0.20 gives alpha 51
    /// and 0.50 gives 127.
    /// </summary>
    private static Brush WithAlpha(Brush source, double opacity)
    {
        var color = source is SolidColorBrush solid ? solid.Color : Colors.Gray;
        var brush = new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Call after the status, the blocked state or the post-quantum state changes, since the widget
    /// properties read all three.
    /// </summary>
    private void NotifyWidgetStatus()
    {
        OnPropertyChanged(nameof(WidgetCardBorderBrush));
        OnPropertyChanged(nameof(WidgetPillTintBrush));
        OnPropertyChanged(nameof(WidgetChipTintBrush));
        OnPropertyChanged(nameof(WidgetChipText));
        OnPropertyChanged(nameof(WidgetProtocolLabel));
        OnPropertyChanged(nameof(WidgetProtocolBrush));
        OnPropertyChanged(nameof(WidgetIdleHint));
        OnPropertyChanged(nameof(WidgetIdleHintBrush));
    }

    // ---- Settings apply-needed (disconnect-to-change) ----
    /// True while a new feature choice has not been connected yet.
    public bool ShowReconnectInSettings => NeedsReconnect && VpnStatus == VpnStatus.Connected;

    /// Every choice the live tunnel was built from, so a change to any of
    /// them triggers the same Reconnect banner.
    private string TunnelSettingsKey() => string.Join("|",
        SplitTunnelEnabled ? $"{SplitTunnelMode}:{string.Join(",", SplitTunnelRoutes)}" : "off",
        DnsBlockingEnabled,
        ObfuscationEnabled,
        TrafficPaddingEnabled,
        string.IsNullOrWhiteSpace(CustomDnsServer) ? "" : CustomDnsServer.Trim());

    private void MarkTunnelSettingsChanged()
    {
        // A reconnect is needed when nothing has been applied yet, when DNS blocking is pending,
        // or when the current key differs. For example, split off and DNS blocking on gives
        // "off|True|False|False|". The custom DNS is trimmed, so edits that only change spaces do
        // not trigger it.
        NeedsReconnect = _appliedTunnelSettings == null
            || _dnsBlockingNotApplied
            || TunnelSettingsKey() != _appliedTunnelSettings;
    }

    /// <summary>
    /// Exit IP, or a clear state for multi-hop (chained tunnels have one
    /// exit per core and a single number would be a guess) and idle.
    /// </summary>
    public string UnmaskedEgressIpDisplay => IsMultiHopConnected ? "multi-hop" : EgressIP ?? "—";

    /// <summary>
    /// What the Details window and the Map card should SAY about encryption.
    /// Derived from the tunnel that is actually up, never from the account,
    /// because the account says post-quantum is available while a classical
    /// tunnel is the one carrying traffic.
    /// </summary>
    public PqState PqStatus => PqActive ? PqState.Active
        : PqEnabled ? PqState.Handshaking
        : PqState.Classical;

    /// <summary>
    /// The handshaking text depends on whether the tunnel is still connecting or already up and
    /// waiting.
    /// </summary>
    public string PqStatusSubtitle => PqStatus switch
    {
        PqState.Active => "ML-KEM-1024 key established",
        PqState.Handshaking => IsConnecting ? "Establishing tunnel…" : "Waiting for the preshared key…",
        _ => "Post-quantum unavailable on this tunnel",
    };

    public string PqStatusGlyph => PqStatus switch
    {
        PqState.Active => "\uE73E",      // checkmark
        PqState.Handshaking => "\uE823", // refresh
        _ => "\uE7BA",                   // warning
    };

    /// <summary>
    /// Call after PqActive or PqEnabled changes, because each listed property reads PqStatus or
    /// those flags.
    /// </summary>
    private void RecomputePqStatus()
    {
        OnPropertyChanged(nameof(PqStatus));
        OnPropertyChanged(nameof(DetailsEncryptionLabel));
        OnPropertyChanged(nameof(MapEncryptionStatus));
        OnPropertyChanged(nameof(PqStatusSubtitle));
        OnPropertyChanged(nameof(PqStatusGlyph));
        OnPropertyChanged(nameof(WidgetProtocolLabel));
        OnPropertyChanged(nameof(WidgetProtocolBrush));
    }
}
