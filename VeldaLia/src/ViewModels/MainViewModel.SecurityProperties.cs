/*
 * Holds the observable UI state of the main view model for passkeys, the recovery-phrase flow,
 * error messages, server details and session status. Each field is a CommunityToolkit
 * [ObservableProperty] backing field. From it the source generator builds a public property, so
 * _passkeyLimit becomes PasskeyLimit, and that property raises PropertyChanged when its value
 * changes. Some fields also re-notify computed properties that depend on them.
 */
using System.Collections.Generic;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldaLia.Core;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, System.IDisposable, IUpsellHost
{
    /// <summary>
    /// Starts at ClientLimits.PasskeyMaxKeysFallback, so the limit has a value before any other
    /// value is assigned.
    /// </summary>
    [ObservableProperty]
    private int _passkeyLimit = ClientLimits.PasskeyMaxKeysFallback;

    [ObservableProperty]
    private bool _isPasskeysExpanded;

    [ObservableProperty]
    private bool _isLoadingPasskeys;

    /// <summary>
    /// Non-nullable message strings start as "" rather than null, so bindings read an empty text
    /// until a message is set.
    /// </summary>
    [ObservableProperty]
    private string _passkeyMessage = "";

    [ObservableProperty]
    private bool _passkeyMessageIsError;

    [ObservableProperty]
    private bool _hasRecovery;

    [ObservableProperty]
    private bool _isGeneratingRecovery;

    [ObservableProperty]
    private string? _recoveryPassword;

    /// <summary>
    /// Changing the phrase also raises notifications for RecoveryPhraseNumbered,
    /// IsRecoveryDialogOpen and IsRecoveryPasswordStep, so bindings on those derived values refresh
    /// even though they are never set directly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecoveryPhraseNumbered))]
    [NotifyPropertyChangedFor(nameof(IsRecoveryDialogOpen))]
    [NotifyPropertyChangedFor(nameof(IsRecoveryPasswordStep))]
    private IReadOnlyList<string>? _recoveryPhrase;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRecoveryDialogOpen))]
    private bool _isRecoveryExpanded;

    [ObservableProperty]
    private bool _recoveryVerifyStep;

    /// <summary>
    /// Each verify index notifies its matching RecoveryVerifyLabel, so the bound label text updates
    /// whenever the index changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecoveryVerifyLabel1))]
    private int _recoveryVerifyIndex1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecoveryVerifyLabel2))]
    private int _recoveryVerifyIndex2;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecoveryVerifyLabel3))]
    private int _recoveryVerifyIndex3;

    [ObservableProperty]
    private string? _recoveryVerifyInput1;

    [ObservableProperty]
    private string? _recoveryVerifyInput2;

    [ObservableProperty]
    private string? _recoveryVerifyInput3;

    [ObservableProperty]
    private string _recoveryVerifyError = "";

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isRecovering;

    [ObservableProperty]
    private bool _isIpRevealed;

    [ObservableProperty]
    private bool _showTunnelDetails;

    [ObservableProperty]
    private bool _showLocations;

    [ObservableProperty]
    private ServerInfo? _detailServer;

    /// <summary>
    /// Starts as "Connection", so that tab is selected before the user picks another.
    /// </summary>
    [ObservableProperty]
    private string? _settingsTab = "Connection";

    [ObservableProperty]
    private string? _serversError;

    [ObservableProperty]
    private bool _serversRefreshFailed;

    [ObservableProperty]
    private string? _accountLoadError;

    [ObservableProperty]
    private string? _multiHopError;

    [ObservableProperty]
    private bool _isLogoutConfirmationOpen;

    [ObservableProperty]
    private string _sessionNotice = "";

    [ObservableProperty]
    private bool _isEndingSession;

    [ObservableProperty]
    private bool _isNetworkUnavailable;

    [ObservableProperty]
    private bool _isStealthHolding;
}
