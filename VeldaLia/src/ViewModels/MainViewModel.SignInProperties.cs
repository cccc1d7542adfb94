/*
 * Holds observable state for sign-in, second-factor checks, recovery, biometrics and VPN server
 * choice on this view model. The CommunityToolkit source generator turns each [ObservableProperty]
 * field into a public property that raises PropertyChanged when its value changes, so bound views
 * refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    /// <summary>
    /// The generated property name drops the leading underscore and capitalises the next letter, so
    /// _biometricLoginEnabled becomes BiometricLoginEnabled and _needs2FA becomes Needs2FA.
    /// </summary>
    [ObservableProperty]
    private bool _biometricLoginEnabled;

    [ObservableProperty]
    private bool _biometricAvailable;

    /// <summary>
    /// Nullable message fields such as this one use null when there is no text, while the non-null
    /// strings start as empty.
    /// </summary>
    [ObservableProperty]
    private string? _biometricError;

    [ObservableProperty]
    private bool _isBiometricBusy;

    [ObservableProperty]
    private bool _isLoggedIn;

    /// <summary>
    /// Editable text fields start as string.Empty rather than null, so bound inputs begin blank.
    /// </summary>
    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    [ObservableProperty]
    private bool _agreedToTerms;

    [ObservableProperty]
    private bool _isRegisterMode;

    [ObservableProperty]
    private bool _isAuthLoading;

    [ObservableProperty]
    private string? _authError;

    [ObservableProperty]
    private bool _needs2FA;

    [ObservableProperty]
    private string _totpCode = string.Empty;

    [ObservableProperty]
    private bool _hasPasskey;

    [ObservableProperty]
    private bool _hasTotp;

    [ObservableProperty]
    private bool _isPasskeyBusy;

    [ObservableProperty]
    private bool _needsRecoveryEmail;

    [ObservableProperty]
    private string _recoveryEmail = string.Empty;

    [ObservableProperty]
    private string _recoveryEmailCode = string.Empty;

    [ObservableProperty]
    private string? _recoveryReference;

    [ObservableProperty]
    private bool _recoveryCodeSent;

    [ObservableProperty]
    private string? _recoveryStatus;

    [ObservableProperty]
    private bool _needsLostFactorRecovery;

    [ObservableProperty]
    private string _lostFactorCode = string.Empty;

    [ObservableProperty]
    private bool _lostFactorCodeSent;

    [ObservableProperty]
    private string? _lostFactorStatus;

    [ObservableProperty]
    private string _twoFactorPrompt = string.Empty;

    /// <summary>
    /// Connection state starts as Disconnected before any value is assigned.
    /// </summary>
    [ObservableProperty]
    private VpnStatus _vpnStatus = VpnStatus.Disconnected;

    [ObservableProperty]
    private ServerInfo? _selectedServer;

    /// <summary>
    /// Starts true, unlike the other bool fields here, which default to false.
    /// </summary>
    [ObservableProperty]
    private bool _isAutoSelectedServer = true;

    [ObservableProperty]
    private bool _multiHopEnabled;

    [ObservableProperty]
    private string _exitCountry = string.Empty;

    [ObservableProperty]
    private MultiHopResponse? _multiHopInfo;

    [ObservableProperty]
    private ServerInfo? _selectedExitServer;
}
