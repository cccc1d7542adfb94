/*
 * Property-change hooks of the main view model for sign-in, session, onboarding, biometric and
 * recovery state. The toolkit's generated property setters call these partial methods. Most of
 * them only raise change notifications for derived properties the UI binds to. Some also do work:
 * signing out resets account, device, checkout, DNS and view state. Replacing onboarding moves an
 * event subscription. Toggling biometric login writes the setting to the registry. Edits to email,
 * password, confirm-password, terms or register mode call InvalidateEditedAuthentication before
 * notifying.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VeldaLia.Controls;
using VeldaLia.Models;
using VeldaLia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    /// <summary>A proactive upsell currently showing in the App shell.</summary>
    [ObservableProperty] private UpsellCardViewModel? _activeUpsell;

    /// <summary>
    /// Both views start on "Connect", and signing out sends ActiveView back to "Connect".
    /// </summary>
    [ObservableProperty] private string _activeView = "Connect";
    [ObservableProperty] private string _sidebarView = "Connect";
    [ObservableProperty] private bool _isRecoverMode;
    [ObservableProperty] private int _recoverStep = 1;
    [ObservableProperty] private string _recoverUsername = "";
    [ObservableProperty] private string _recoverNewPassword = "";
    [ObservableProperty] private string _recoverConfirmPassword = "";
    [ObservableProperty] private string? _recoverError;
    [ObservableProperty] private string? _recoverNotice;
    [ObservableProperty] private bool _isRecoverBusy;
    [ObservableProperty] private bool _isCheckoutLoading;
    [ObservableProperty] private string? _checkoutMessage;
    /// <summary>
    /// Cleared on sign-out together with IsCheckoutLoading and CheckoutMessage, so a checkout
    /// started under one account does not carry over to the next.
    /// </summary>
    [ObservableProperty] private bool _isAwaitingCheckout;
    [ObservableProperty] private bool _isYearlyBilling;
    [ObservableProperty] private string _selectedPlanType = "vpn";
    [ObservableProperty] private ServerInfo? _connectedServer;
    [ObservableProperty] private bool _vpnServiceUnavailable;
    [ObservableProperty] private DeviceInfo? _pendingRemoveDevice;
    [ObservableProperty] private bool _pendingRevokeAll;
    [ObservableProperty] private bool _pendingSignOutAll;
    [ObservableProperty] private bool _isFreeTier;
    /// <summary>When on, the server list only shows P2P-eligible endpoints.</summary>
    [ObservableProperty] private bool _serverP2POnly;


    /// <summary>
    /// ShowWelcome and ShowLogin are re-raised so bindings re-read them whenever the welcome flag
    /// flips.
    /// </summary>
    partial void OnHasSeenWelcomeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowWelcome));
        OnPropertyChanged(nameof(ShowLogin));
    }

    /// <summary>
    /// The handler moves from the old onboarding model to the new one. Without the unsubscribe, a
    /// replaced model would keep calling OnOnboardingPropertyChanged.
    /// </summary>
    partial void OnOnboardingChanged(OnboardingViewModel? oldValue, OnboardingViewModel? newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnOnboardingPropertyChanged;
        if (newValue is not null) newValue.PropertyChanged += OnOnboardingPropertyChanged;
        // Onboarding can be cleared (e.g. window reset) without logging out — drop the embedded
        // paywall context with it, or progress changes would keep re-syncing into a dead context.
        if (newValue is null) PaywallContext = null;
        // Visibility of onboarding, main content and the embedded paywall changes when the
        // onboarding model is set or cleared.
        OnPropertyChanged(nameof(ShowOnboarding));
        OnPropertyChanged(nameof(ShowMainContent));
        OnPropertyChanged(nameof(IsPaywallEmbedded));

        // Onboarding just ended — offer Sign in right away.
        if (oldValue is not null && newValue is null)
        {
            // The task is not awaited, so the hook returns at once. The upsell fires only on the
            // non-null to null transition, not when onboarding first starts.
            _ = OfferSignInUpsellAsync();
        }
    }

    /// <summary>
    /// Locking or unlocking changes which of the welcome, login and onboarding surfaces is shown.
    /// </summary>
    partial void OnIsLockedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowWelcome));
        OnPropertyChanged(nameof(ShowLogin));
        OnPropertyChanged(nameof(IsSessionLocked));
        OnPropertyChanged(nameof(ShowOnboarding));
    }

    partial void OnBiometricLoginEnabledChanged(bool value)
    {
        // Persist to HKCU under LocalSettings.KeyPath.
        try
        {
            // CreateSubKey opens the key or creates it. The null check skips the write if no key
            // comes back. The value is stored as a DWORD of 1 or 0.
            using var sub = Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
            sub?.SetValue("BiometricLoginEnabled", value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { /* registry write failures shouldn't block setting toggle */ }

        // Turning off clears the stored biometric credentials.
        if (!value)
        {
            // A failed clear is logged but does not stop the CanSignInWithBiometric refresh below.
            try { _biometricCreds.Clear(); }
            catch (Exception ex) { Services.Logger.Warn($"Clearing biometric creds after disable failed: {ex.Message}"); }
            OnPropertyChanged(nameof(CanSignInWithBiometric));
        }
    }

    partial void OnBiometricAvailableChanged(bool value)
    {
        // Refresh the CanSignInWithBiometric banner — Hello may have just become available
        // (enrolled while the app is open) or stopped being available.
        OnPropertyChanged(nameof(CanSignInWithBiometric));
    }

    /// <summary>
    /// A running biometric prompt changes whether the sign-in action is enabled.
    /// </summary>
    partial void OnIsBiometricBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAuthActionEnabled));
    }

    partial void OnIsLoggedInChanged(bool value)
    {
        // Account changed — drop any in-flight public IP refresh and the probed server latencies.
        Interlocked.Increment(ref _publicIpRefreshGeneration);
        // Server latencies are invalidated on every login change, in either direction.
        InvalidateServerLatencies(true);
        if (value)
        {
            // Fresh sign-in — drop any session-end reason from the login screen.
            SessionNotice = null;
            BeginOnboarding();   // may show the onboarding checklist before the dashboard
        }
        else
        {
            // Authentication is abandoned before the rest of the reset. Setting Onboarding to null
            // below re-enters OnOnboardingChanged: that clears PaywallContext and, if onboarding
            // was active, starts the sign-in upsell.
            AbandonAuthentication();
            System.Threading.Interlocked.Increment(ref _dataGeneration);
            ResetAccountDrafts();
            ClearAdminState();
            ActiveView = "Connect";
            SettingsTab = "Connection";
            Account = null;
            Billing = null;
            ResetFreeTier();
            Onboarding = null;
            HasLoadedDevices = false;
            _deviceLimit = null;
            // The device list is cleared here along with the device limit and the pending remove,
            // revoke-all and sign-out-all confirmations. NotifyDeviceCounts then runs so the
            // counts update.
            Devices.Clear();
            PendingRemoveDevice = null;
            PendingRevokeAll = false;
            PendingSignOutAll = false;
            NotifyDeviceCounts();
            OnPropertyChanged(nameof(CurrentDevicePublicKey));
            OnPropertyChanged(nameof(HasOtherDevices));
            IsAwaitingCheckout = false;
            IsCheckoutLoading = false;
            CheckoutMessage = null;
            IsDnsEditorOpen = false;
            DnsDraftAddress = "";
            DnsDraftProvider = "default";
            DnsDraftError = null;
            IsLogoutConfirmationOpen = false;
            ShowLocations = false;
            ShowTunnelDetails = false;
            DetailServer = null;
            IsIpRevealed = false;
            IsExitPickerOpen = false;
        }
        // These notifications run in both branches, so the surface visibility matches the new
        // login state.
        OnPropertyChanged(nameof(ShowWelcome));
        OnPropertyChanged(nameof(ShowLogin));
        OnPropertyChanged(nameof(IsSessionLocked));
        OnPropertyChanged(nameof(ShowOnboarding));
        OnPropertyChanged(nameof(ShowMainContent));
    }

    partial void OnEmailChanged(string value)
    {
        // The input is lowercased, and any character not in UsernameAllowed is removed. For
        // example, "Ab!" becomes "ab" when '!' is not allowed. Assigning Email re-enters this hook
        // with the normalized text, which then equals itself. So invalidation and notifications
        // run once, on the second pass only.
        string normalized = new(value.ToLowerInvariant().Where(c => UsernameAllowed.Contains(c)).ToArray());
        if (normalized != value)
            Email = normalized;
        else
        {
            InvalidateEditedAuthentication();
            // Re-validate EmailError: typing into the register email after a failed submit must
            // drop the server message instead of leaving the field stuck in its error state.
            OnPropertyChanged(nameof(EmailError));
            OnPropertyChanged(nameof(IsEmailValid));
            OnPropertyChanged(nameof(FullEmail));
            OnPropertyChanged(nameof(IsAuthActionEnabled));
        }
    }

    /// <summary>
    /// A password edit invalidates the prepared authentication and refreshes the strength meter,
    /// hint, confirm check and action state.
    /// </summary>
    partial void OnPasswordChanged(string value)
    {
        InvalidateEditedAuthentication();
        OnPropertyChanged(nameof(PasswordHint));
        OnPropertyChanged(nameof(PasswordStrengthLevel));
        OnPropertyChanged(nameof(PasswordStrengthLabel));
        OnPropertyChanged(nameof(PasswordStrengthProgress));
        OnPropertyChanged(nameof(ShowPasswordStrengthMeter));
        OnPropertyChanged(nameof(ConfirmPasswordError));
        OnPropertyChanged(nameof(IsAuthActionEnabled));
        OnPropertyChanged(nameof(HasPassword));
    }

    /// <summary>
    /// The confirm-password error depends on both password fields, so it is re-raised here as well
    /// as in OnPasswordChanged.
    /// </summary>
    partial void OnConfirmPasswordChanged(string value)
    {
        InvalidateEditedAuthentication();
        OnPropertyChanged(nameof(ConfirmPasswordError));
        OnPropertyChanged(nameof(IsAuthActionEnabled));
        OnPropertyChanged(nameof(HasConfirmPassword));
    }

    partial void OnAgreedToTermsChanged(bool value)
    {
        InvalidateEditedAuthentication();
        OnPropertyChanged(nameof(IsAuthActionEnabled));
    }

    /// <summary>
    /// Switching between sign-in and register changes the button text, whether the strength meter
    /// and confirm error apply, and whether the action is enabled.
    /// </summary>
    partial void OnIsRegisterModeChanged(bool value)
    {
        InvalidateEditedAuthentication();
        OnPropertyChanged(nameof(ShowPasswordStrengthMeter));
        OnPropertyChanged(nameof(AuthButtonText));
        OnPropertyChanged(nameof(ConfirmPasswordError));
        OnPropertyChanged(nameof(IsAuthActionEnabled));
    }

    /// <summary>
    /// Loading state gates the main action, 2FA verification, passkey use and the restart command.
    /// </summary>
    partial void OnIsAuthLoadingChanged(bool value)
    {
        NotifyRecoveryActions();
        OnPropertyChanged(nameof(IsAuthActionEnabled));
        OnPropertyChanged(nameof(CanVerify2FA));
        OnPropertyChanged(nameof(CanUsePasskey));
        // NotifyCanExecuteChanged makes buttons bound to RestartSignInCommand query its CanExecute
        // again.
        RestartSignInCommand.NotifyCanExecuteChanged();
    }

    partial void OnNeeds2FAChanged(bool value) => OnPropertyChanged(nameof(IsAuthActionEnabled));

    partial void OnTotpCodeChanged(string value) => OnPropertyChanged(nameof(CanVerify2FA));

    partial void OnHasPasskeyChanged(bool value) => OnPropertyChanged(nameof(ShowPasskeyOption));

    /// <summary>
    /// A busy passkey flow disables 2FA verification, passkey use and restart, the same gates as
    /// auth loading.
    /// </summary>
    partial void OnIsPasskeyBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanVerify2FA));
        OnPropertyChanged(nameof(CanUsePasskey));
        RestartSignInCommand.NotifyCanExecuteChanged();
    }

    partial void OnNeedsRecoveryEmailChanged(bool value)
    {
        NotifyRecoveryActions();
        OnPropertyChanged(nameof(IsAuthActionEnabled));
    }

    /// <summary>Edits after a code was sent invalidate it; while the recovery email step is
    /// active, any running authentication work is cancelled too.</summary>
    partial void OnRecoveryEmailChanged(string value)
    {
        // Running authentication work is cancelled only while the recovery email step is active.
        // Edits outside that step just reset the code state below.
        if (NeedsRecoveryEmail)
            CancelAuthenticationWork();

        // The entered code, the sent flag and the status are cleared, so a code sent to the
        // previous address cannot be submitted for the new one.
        RecoveryEmailCode = "";
        RecoveryCodeSent = false;
        RecoveryStatus = null;
        OnPropertyChanged(nameof(IsRecoveryEmailValid));
        NotifyRecoveryActions();
    }

    /// <summary>
    /// Code and reference edits only refresh which recovery actions are available.
    /// </summary>
    partial void OnRecoveryEmailCodeChanged(string value) => NotifyRecoveryActions();

    partial void OnRecoveryReferenceChanged(string value) => NotifyRecoveryActions();
}
