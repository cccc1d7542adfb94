/*
 * Holds server-list, connection, canary and two-factor state as fields that the CommunityToolkit
 * MVVM source generator turns into public properties raising PropertyChanged on change. The fields
 * have no logic of their own: other members of this partial class set them, and bindings read
 * them.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    /// <summary>
    /// Starts true, so the server list reads as loading from construction until something clears
    /// the flag.
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingServers = true;

    [ObservableProperty]
    private bool _isRefreshingServers;

    /// <summary>
    /// User's search query typed into the search box.
    /// </summary>
    [ObservableProperty]
    private string _serverSearchQuery = "";

    /// <summary>
    /// Filter and sort start at the "All" and "Country" strings, and nothing here checks them
    /// against a fixed set of options.
    /// </summary>
    [ObservableProperty]
    private string _serverFilterOption = "All";

    [ObservableProperty]
    private string _serverSortOption = "Country";

    [ObservableProperty]
    private bool _isCancelling;

    [ObservableProperty]
    private string? _egressIP;

    /// <summary>
    /// Traffic and duration texts start empty rather than null, so bindings show blank text before
    /// any stats arrive.
    /// </summary>
    [ObservableProperty]
    private string _uploadSpeed = "";

    [ObservableProperty]
    private string _downloadSpeed = "";

    [ObservableProperty]
    private string _totalUploaded = "";

    [ObservableProperty]
    private string _totalDownloaded = "";

    [ObservableProperty]
    private string _connectionDuration = "";

    [ObservableProperty]
    private string? _tunnelIP;

    /// <summary>
    /// Setting Latency also raises a change notification for VisibleLatency, so bindings to that
    /// dependent property refresh too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisibleLatency))]
    private string _latency = "";

    [ObservableProperty]
    private string? _protocol;

    [ObservableProperty]
    private bool _pqEnabled;

    [ObservableProperty]
    private bool _pqActive;

    [ObservableProperty]
    private bool _pqSealed;

    [ObservableProperty]
    private bool _needsReconnect;

    [ObservableProperty]
    private bool _isCanaryLoading;

    [ObservableProperty]
    private string? _canaryStatus;

    [ObservableProperty]
    private string? _canaryLabel;

    [ObservableProperty]
    private string? _canaryDetail;

    [ObservableProperty]
    private bool _canaryVerified;

    [ObservableProperty]
    private bool _canaryHasResult;

    /// <summary>
    /// A change here also notifies TwoFactorSubtitle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TwoFactorSubtitle))]
    private bool _is2FAEnabled;

    [ObservableProperty]
    private bool _isSettingUp2FA;

    [ObservableProperty]
    private bool _isDisabling2FA;

    [ObservableProperty]
    private bool _is2FALoading;

    [ObservableProperty]
    private string? _totpSetupUri;

    [ObservableProperty]
    private string? _totpSecret;

    [ObservableProperty]
    private string _totpSetupCode = "";

    [ObservableProperty]
    private string _totpDisableCode = "";

    [ObservableProperty]
    private string? _twoFAMessage;

    [ObservableProperty]
    private bool _twoFAMessageIsError;

    [ObservableProperty]
    private bool _isEnrollingPasskey;
}
