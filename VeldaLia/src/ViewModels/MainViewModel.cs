using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using VeldaLia.Core;
using VeldaLia.Core.Ipc;
using VeldaLia.Crypto;
using VeldaLia.Models;
using VeldaLia.Services;
using VeldaLia.Views;

namespace VeldaLia.ViewModels;

/// <summary>
/// The view model's core: the services it owns, the state the other parts share, and its
/// construction from the saved session and the local settings.
/// </summary>
public partial class MainViewModel
{
    // ── Services ──
    private readonly TokenStore _tokens;
    private readonly ApiClient _api;
    private readonly ITunnelController _tunnel;
    private readonly BiometricCredentialStore _biometricCreds;
    private readonly UpsellPrompts _upsellPrompts;
    private readonly UpdateService _updateService;

    /// <summary>Opens the captcha before a sign-up; null when the person closed it.</summary>
    private readonly Func<Task<string?>> _requestCaptcha;

    /// <summary>Measures each server's round trip; the answer holds only the servers that replied.</summary>
    private readonly Func<List<(string Id, string? PublicIp, int? ObfuscationPort)>, CancellationToken,
        Task<IReadOnlyDictionary<string, int>>> _measureServerLatencies;

    /// <summary>Polls the underlay while it is offline; OnNetworkRecheck stops it once it is back.</summary>
    private readonly DispatcherTimer _networkRecheck;

    // ── Constants ──
    private const string EmailDomain = "@dravetra.me";
    private const string DefaultTwoFactorPrompt = "Enter the 6-digit code from your authenticator app";
    private const string PasskeyOnlyPrompt = "Use the passkey saved for this account to finish signing in";
    private const string PasskeyUnavailablePrompt =
        "This account's second factor is a passkey, which this PC cannot use. Use your recovery email instead.";
    private const int RecoveryPhraseWords = 12;
    /// <summary>The characters a username may hold, matching UsernameRegex.</summary>
    private const string UsernameAllowed = "abcdefghijklmnopqrstuvwxyz0123456789._-";

    // ── Collections ──
    public ObservableCollection<ServerInfo> Servers { get; } = new();
    public ObservableCollection<string> FavoriteServerIds { get; } = new();
    public ObservableCollection<string> RecentServerIds { get; } = new();
    public ObservableCollection<LockedLocation> LockedLocations { get; } = new();
    public ObservableCollection<string> TrustedSSIDs { get; } = new();
    public ObservableCollection<string> SplitTunnelApps { get; } = new();
    public ObservableCollection<string> SplitTunnelRoutes { get; } = new();
    public ObservableCollection<string> VisibleSplitTunnelApps { get; } = new();
    public ObservableCollection<string> VisibleSplitTunnelRoutes { get; } = new();
    public ObservableCollection<string> AvailableExitCountries { get; } = new();
    public ObservableCollection<DeviceInfo> Devices { get; } = new();
    public ObservableCollection<PasskeyRow> Passkeys { get; } = new();
    public ObservableCollection<RecoveryWordEntry> RecoverWords { get; } = CreateRecoveryWords();
    public ObservableCollection<ServerInfo> AdminServers { get; } = new();
    public ObservableCollection<AbuseEvent> AdminAbuseEvents { get; } = new();
    public ObservableCollection<DnsblIpStatus> AdminDnsblAll { get; } = new();
    public ObservableCollection<DnsblIpStatus> AdminDnsblListed { get; } = new();
    public ObservableCollection<DnsblIpStatus> AdminDnsblBlocked { get; } = new();
    public ObservableCollection<AdminConnection> AdminConnections { get; } = new();
    public ObservableCollection<AdminAuditLog> AdminAuditLogs { get; } = new();
    public ObservableCollection<MetricsPlatformStat> AdminMetricsPlatforms { get; } = new();
    public ObservableCollection<MetricsDayStat> AdminMetricsDays { get; } = new();

    // ── Screens ──
    [ObservableProperty] private bool _hasSeenWelcome;
    [ObservableProperty] private OnboardingViewModel? _onboarding;
    [ObservableProperty] private bool _isLocked;
    /// <summary>The intent the onboarding picked, shown on the paywall it embeds.</summary>
    [ObservableProperty] private string? _paywallContext;

    public bool IsPaywallEmbedded => Onboarding?.ShowPaywall == true;
    public bool ShowWelcome => !IsLoggedIn && !IsLocked && !HasSeenWelcome;
    public bool ShowLogin => !IsLoggedIn && !IsLocked && HasSeenWelcome && !IsRecoverMode;
    public bool IsSessionLocked => IsLoggedIn && IsLocked;
    /// <summary>Onboarding shows once it has chosen its path; while it decides, the shell stays.</summary>
    public bool ShowOnboarding => IsLoggedIn && !IsLocked && Onboarding is { Phase: not OnboardingPhase.Deciding };
    public bool ShowMainContent => IsLoggedIn && Onboarding is not { Phase: not OnboardingPhase.Deciding };

    // ── Generations: work that captured an older value drops its result ──
    private int _dataGeneration;
    private int _connectionGeneration;
    private int _quickConnectGeneration;
    private int _publicIpRefreshGeneration;
    private int _networkGeneration;
    private int _latencyGeneration;
    private int _latencySweepGeneration;
    private int _latencySweepNetworkGeneration;
    private int _serverLoadGeneration;
    private int _deviceLoadGeneration;
    private long _authenticationVersion;

    // ── Flags and counters ──
    private bool _disposed;
    private int _sessionRevokedHandled;
    private int _sessionExitDepth;
    private int _powerResumeInFlight;
    private int _heartbeatNotFoundStreak;
    private int _watchdogStallCount;
    private int _visibleServerLists;
    private bool _switchInFlight;
    private bool _originConfirmed;
    private bool _adoptingServerSettings;
    private bool _applyingDnsDraft;
    private bool _revertingDnsBlocking;
    private bool _revertingSplitTunnelApps;
    private bool _revertingSplitTunnelEnabled;
    private bool _splitTunnelAppsOffForMissingDriver;
    private bool _splitTunnelDriverNoticeAcknowledged;
    private bool _updateRequiredHandled;
    private bool _recoveryWordsHooked;
    private bool _dnsBlockingNotApplied;
    private bool _activeDnsBlocking;
    private bool _activeObfuscation;
    private bool _activeTrafficPadding;
    private readonly object _recentServersLock = new();

    // ── Cancellation, tasks and timers ──
    private CancellationTokenSource? _authenticationCts;
    private CancellationTokenSource? _connectCts;
    private CancellationTokenSource? _recoveryCts;
    private CancellationTokenSource? _autoReconnectCts;
    private CancellationTokenSource? _serverProbeCts;
    private Task? _connectTask;
    private Task? _latencySweepTask;
    private System.Timers.Timer? _statsTimer;
    private System.Timers.Timer? _exportMessageTimer;
    private System.Timers.Timer? _twoFAMessageTimer;

    // ── Pending and remembered state ──
    private PendingAuthentication? _pendingAuthentication;
    private string? _pendingTempToken;
    private OnboardingFlow? _pendingOnboardingFlow;
    private string? _pendingOnboardingAccount;
    private int? _pendingRecoveryGeneration;
    private MailKeys.Generated? _pendingRecoveryKeys;
    private MailKeys.RegeneratedRecovery? _pendingRecoveryRotation;
    private RecoveryEnvelope? _recoverEnvelope;
    private string _recoverEmail = "";
    private ServerInfo? _connectingServer;
    private ServerInfo? _lastMapServer;
    private ServerInfo? _multiHopExitPin;
    private string? _savedConnectedServerId;
    private string? _savedExitServerId;
    private string? _appliedTunnelSettings;
    private string? _dnsProviderChoice;
    private string? _physicalPath;
    private DateTime _lastNetworkAddressChange;
    private long _lastPublicIpRefreshMs;
    private int? _deviceLimit;
    private UpsellVisit? _paywallVisit;
    private Dictionary<string, string>? _planPrices;
    private string? _latestClientVersion;
    private string? _latestInstallerSha256;

    /// <summary>A public IP lookup and the generations it started under.</summary>
    private struct PublicIpSnapshotTarget(int dataGeneration, int generation, int networkGeneration)
    {
        public readonly int dataGeneration = dataGeneration;
        public readonly int generation = generation;
        public readonly int networkGeneration = networkGeneration;
    }

    /// <summary>One connect attempt: its cancellation and the connection generation it owns.</summary>
    private struct ConnectionOperation(CancellationTokenSource cts, int generation)
    {
        public readonly CancellationTokenSource cts = cts;
        public readonly int generation = generation;
    }

    public MainViewModel()
    {
        _tokens = new TokenStore();
        _api = new ApiClient(AppConfig.ApiUrl, _tokens);
        _api.SessionRevoked += OnSessionRevoked;
        _tunnel = new IpcTunnelController();
        _tunnel.TunnelDied += OnTunnelDied;
        _biometricCreds = new BiometricCredentialStore();
        _upsellPrompts = new UpsellPrompts();
        _updateService = new UpdateService();
        _requestCaptcha = HCaptchaWindow.ShowChallengeAsync;
        _measureServerLatencies = PingServersAsync;
        _networkRecheck = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _networkRecheck.Tick += OnNetworkRecheck;

        LoadLocalSettings();
        _physicalPath = PhysicalPathFingerprint();

        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        global::Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // A session saved by an earlier run signs in without asking again; its data loads
        // in the background.
        IsLoggedIn = _tokens.HasTokens;
        if (IsLoggedIn) _ = LoadDataAsync();
        _ = AdoptRunningTunnelAsync();
    }

    /// <summary>
    /// Reads back every value the other parts write under LocalSettings.KeyPath, and the
    /// entry LaunchAtLoginEntry writes under the Run key. Backing fields
    /// are set directly, as OnAccountChanged does for the auto-connect mode, so restoring a value
    /// neither echoes it to the account nor re-runs what its handler does for a user's change.
    /// </summary>
#pragma warning disable MVVMTK0034 // the backing fields are set on purpose, see above
    private void LoadLocalSettings()
    {
        RegistryKey? key = null;
        try { key = Registry.CurrentUser.OpenSubKey(LocalSettings.KeyPath); }
        catch (Exception ex) { Logger.Warn($"Reading local settings failed: {ex.Message}"); }
        using (key)
        {
            bool Flag(string name, bool fallback) => key?.GetValue(name) is int v ? v != 0 : fallback;
            string? Text(string name) => key?.GetValue(name) as string;
            IEnumerable<string> List(string name, char separator) =>
                (Text(name) ?? "").Split(separator, StringSplitOptions.RemoveEmptyEntries);

            _hasSeenWelcome = Flag("HasSeenWelcome", false);
            _exitCountry = Text("ExitCountry") ?? "";
            _savedExitServerId = Text("ExitServerId");
            _savedConnectedServerId = Text("ConnectedServerId");
            foreach (var id in List("RecentServerIds", ',')) RecentServerIds.Add(id);
            foreach (var id in List("FavoriteServerIds", ',')) FavoriteServerIds.Add(id);
            foreach (var ssid in List("TrustedSSIDs", '\n')) TrustedSSIDs.Add(ssid);
            foreach (var path in key?.GetValue("SplitTunnelApps") as string[] ?? []) SplitTunnelApps.Add(path);
            foreach (var route in List("SplitTunnelRoutes", ',')) SplitTunnelRoutes.Add(route);

            // The kill switch defaults to on, as the sign-out reset does; the rest default to off.
            _killSwitchEnabled = Flag("KillSwitchEnabled", true);
            _allowLanAccess = Flag("AllowLanAccess", false);
            _trafficPaddingEnabled = Flag("TrafficPaddingEnabled", false);
            _obfuscationEnabled = Flag("ObfuscationEnabled", false);
            _customDnsServer = Text("CustomDnsServer") ?? "";
            _dnsBlockingEnabled = Flag("DnsBlockingEnabled", false);
            _splitTunnelEnabled = Flag("SplitTunnelEnabled", false);
            if (Text("SplitTunnelMode") is ("include" or "exclude") and var mode) _splitTunnelMode = mode;
            // App tunnelling needs the driver, which is not known to be there yet; a saved "on"
            // is kept as switched off by the missing driver, so its return restores it.
            _splitTunnelAppsOffForMissingDriver = Flag("SplitTunnelAppsEnabled", false);
            if (Text("AutoConnectMode") is { Length: > 0 } autoConnect) _autoConnectMode = autoConnect;
            _biometricLoginEnabled = Flag("BiometricLoginEnabled", false);
            _launchAtLogin = LaunchAtLoginEntry.IsEnabled();
            _startMinimized = Flag("StartMinimized", false);
            _notificationsEnabled = Flag("NotificationsEnabled", true);
            _alertThroughFocusAssist = Flag("AlertThroughFocusAssist", false);
            _isSidebarCollapsed = Flag("SidebarCollapsed", false);
            if (Text("OriginCountry") is { Length: > 0 } origin) _publicIpCountry = origin;
            if (Text("ServerFilterOption") is { Length: > 0 } filter) _serverFilterOption = filter;
            if (Text("ServerSortOption") is { Length: > 0 } sort) _serverSortOption = sort;
            _serverP2POnly = Flag("ServerP2POnly", false);
            if (Text("ThemeMode") is { Length: > 0 } theme) _themeMode = theme;
        }
        // The stored or default theme is applied once here; later changes go through its setter.
        if (System.Windows.Application.Current is App app) app.SetTheme(ThemeMode);
        _tunnel.AllowLanAccess = AllowLanAccess;
        RefreshVisibleSplitTunnelApps();
        RefreshVisibleSplitTunnelRoutes();
    }
#pragma warning restore MVVMTK0034

    /// <summary>
    /// A tunnel the service kept up while no window existed is shown as connected again;
    /// AdoptSavedConnectedServer then names its server once the list loads.
    /// </summary>
    private async Task AdoptRunningTunnelAsync()
    {
        try
        {
            var status = await _tunnel.GetStatusAsync();
            OnUiThread(() =>
            {
                if (_disposed || VpnStatus != VpnStatus.Disconnected) return;
                KillSwitchActive = status.KillSwitchActive;
                ReadSplitTunnelDriver(status);
                if (!status.IsRunning || _tokens.ActiveConnectionId is not { } connectionId) return;
                _connectionIdBacking = connectionId;
                _appliedTunnelSettings = TunnelSettingsKey();
                VpnStatus = VpnStatus.Connected;
                StartLatencyTimer();
                AdoptSavedConnectedServer();
            });
        }
        catch (Exception ex)
        {
            Logger.Info($"No running tunnel to adopt: {ex.Message}");
        }
    }

    /// <summary>The service's split-tunnel driver: app split tunnelling is offered while its package is there.</summary>
    private void ReadSplitTunnelDriver(IpcStatus status)
    {
        SplitTunnelAppsAvailable = status.SplitTunnelAvailable;
        SplitTunnelAppsLoaded = status.SplitTunnelLoaded;
        SplitTunnelAppsError = status.SplitTunnelError ?? string.Empty;
    }

    /// <summary>Runs on the UI thread, inline when already there or when there is no dispatcher.</summary>
    private static void OnUiThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    /// <summary>
    /// Account work that also depends on this PC's key: the key must be the one the work started
    /// with.
    /// </summary>
    private bool OwnsAccountData(int generation, string? publicKey) =>
        OwnsAccountData(generation) && publicKey == CurrentDevicePublicKey;

    /// <summary>
    /// An ICMP echo to each server's public address, all at once; servers that do not answer
    /// within the timeout are left out.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, int>> PingServersAsync(
        List<(string Id, string? PublicIp, int? ObfuscationPort)> targets, CancellationToken ct)
    {
        var replies = await Task.WhenAll(targets.Select(async target =>
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(target.PublicIp!, TimeSpan.FromSeconds(2), cancellationToken: ct);
                return reply.Status == IPStatus.Success ? (target.Id, (int?)reply.RoundtripTime) : (target.Id, null);
            }
            catch (PingException)
            {
                return (target.Id, (int?)null);
            }
        }));
        ct.ThrowIfCancellationRequested();
        return replies.Where(r => r.Item2 is not null)
            .GroupBy(r => r.Id)
            .ToDictionary(g => g.Key, g => g.First().Item2!.Value);
    }
}
