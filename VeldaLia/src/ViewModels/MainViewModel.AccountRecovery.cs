/*
 * Part of the main view model that turns connection state flags into the connection page's text,
 * brush and button states, masks IP values, routes back presses between overlays and pages, and
 * drives sign-in and password recovery. NotifyConnectionPresentation raises change notifications
 * for the derived connection properties and refreshes the connect commands' CanExecute whenever
 * upstream state moves. Password recovery is a four-step wizard keyed on RecoverStep:
 * StartRecoveryAsync stores an envelope and address, phrase entry fills RecoverWords, and
 * CompleteRecoveryAsync sends both with the words. Sign-in keeps typed credentials in
 * _pendingAuthentication so a later recovery proof can resubmit them. Each authentication call
 * takes a work generation from BeginAuthenticationWork and checks OwnsAuthentication after every
 * await, so a result from an abandoned attempt changes nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldaLia.Controls;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

/// <summary>
/// Connection-tunnel IP addresses (tunnel IP / egress IP) are masked by default and only
/// revealed on request.
/// </summary>

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    /// <summary>
    /// Single explanatory sentence shown next to the connection hero.
    /// </summary>
    public string ConnectionStatusDescription
    {
        get
        {
            // The order of checks sets priority: closing wins over busy, busy over blocked,
            // blocked over held traffic, and a pending location over plain connected, so a
            // connected client with a pending location shows the "Still connected" sentence.
            if (IsCancelling || IsDisconnecting) return "Closing your VPN connection.";
            // While busy, the sentence depends on the kill switch, because then traffic is blocked
            // rather than merely waiting.
            if (IsConnectionBusy) return KillSwitchActive ? "Internet traffic is blocked while your VPN connection is being established." : "Setting up your VPN connection. You can cancel at any time.";
            if (IsBlocked) return "The kill switch is blocking internet traffic while the VPN is unavailable.";
            // Held traffic has two causes: a stalled stealth connection, which keeps traffic
            // blocked while recovery runs, and otherwise a lost network link.
            if (IsTrafficHeld) return IsStealthHolding ? "The stealth connection stopped responding. VeldaLia kept traffic blocked to prevent an IP leak and will keep trying to recover. Reconnect manually if the outage continues." : "Connect to Wi-Fi or plug in a cable.";
            // Falls back to generic wording when LiveLocationName is null, so the sentence never
            // contains a blank.
            if (HasPendingLocation) return "Still connected to " + (LiveLocationName ?? "your current location") + ".";
            return IsConnected ? "Your traffic is encrypted through " + (LiveLocationName ?? "the VPN") + "." : "Connect to keep your internet traffic private.";
        }
    }

    /// <summary>
    /// Same priority as the description: connecting beats pending, pending beats connected.
    /// </summary>
    public string SelectedLocationLabel
        => IsConnecting ? "Connecting to" : HasPendingLocation ? "Next location"
            : IsConnected ? "Connected location" : "VPN location";

    /// <summary>
    /// While connecting, the server being dialled wins, falling back to SelectedServer. Otherwise a
    /// multi-hop exit is shown ahead of the selected or connected server. Null here makes the title
    /// read "Recommended".
    /// </summary>
    ServerInfo? DisplayedLocation
        => IsConnecting ? (_connectingServer ?? SelectedServer)
            : MultiHopExit ?? SelectedServer ?? ConnectedServer;

    public string SelectedLocationTitle => DisplayedLocation?.City ?? "Recommended";

    /// <summary>
    /// Upper-cases the location code. With no server to show, the wording depends on the free tier.
    /// </summary>
    public string SelectedLocationSubtitle
        => DisplayedLocation?.Location.ToUpperInvariant() ?? (IsFreeTier ? "Fastest free server" : "Dravetra chooses a server");

    public string? SelectedLocationCode => DisplayedLocation?.Location;

    public string IpRowLabel => IsConnected ? "VPN IP" : "Public IP";
    /// <summary>
    /// Connected shows the egress display (masked, or "multi-hop"); disconnected shows the public
    /// IP display.
    /// </summary>
    public string? IpRowValue => IsConnected ? EgressIpDisplay : PublicIpDisplay;

    /// <summary>
    /// Connected is tested first, so a connected multi-hop link shows "Multi-Hop" even if other
    /// flags are set.
    /// </summary>
    public string DetailsProtocolLabel
        => IsConnected ? (IsMultiHopConnected ? "WireGuard · Multi-Hop" : "WireGuard")
            : IsBlocked ? "WireGuard · not active"
            : IsConnecting ? "WireGuard · connecting" : "WireGuard · configured";

    // Reflects the live handshake posture, not the entitlement.
    public string DetailsEncryptionLabel
        => !IsConnected ? (IsConnecting ? "Negotiating…" : "Not active")
            : PqStatus switch
            {
                PqState.Active => "Post-quantum active",
                PqState.Handshaking => "Post-quantum pending",   // link is up; PQ not confirmed
                _ => "Classical encryption",
            };

    /// <summary>
    /// Attention colouring of the brand mark: yellow while the link is busy or needs help,
    /// green once the VPN is connected, and the danger brush while it is not protecting anything.
    /// </summary>
    public Brush ShieldBrush
        => (IsConnectionBusy || Error != null || IsBlocked || IsTrafficHeld)
            ? WarningYellow
            : (IsConnected ? SecureGreen : GetBrush("AccentDangerBrush"));

    /// <summary>
    /// "Connected" only when the fastest server's Id equals the connected one. If FastestServer
    /// returns null the pattern fails and the title falls through to "Switch to recommended" or
    /// "Quick connect".
    /// </summary>
    public string RecommendedActionTitle
        => IsConnected && FastestServer() is { } fastest && fastest.Id == ConnectedServer?.Id
            ? "Connected"
            : IsConnected ? "Switch to recommended" : "Quick connect";

    /// <summary>
    /// Uses the same sameness test as RecommendedActionTitle, so the button is disabled exactly
    /// when that title reads "Connected".
    /// </summary>
    public bool CanQuickConnect
        => !IsConnectionBusy && !(IsConnected && FastestServer() is { } fastest && fastest.Id == ConnectedServer?.Id);

    /// <summary>
    /// A null or offline detail server gives "Unavailable". Otherwise the connected server's own
    /// entry reads "Connected" and any other reads "Switch" or "Connect".
    /// </summary>
    public string ServerDetailsActionTitle
        => DetailServer?.Online == true
            ? (IsConnected && DetailServer.Id == ConnectedServer?.Id
                ? "Connected"
                : (IsConnected ? "Switch" : "Connect"))
            : "Unavailable";

    public bool CanConnectDetailServer => CanConnectToServer(DetailServer);

    // ── Tunnel + details ──
    public string TunnelIpDisplay => IsConnected ? MaskIp(TunnelIP) : "Unavailable";

    /// <summary>
    /// Effective public egress for the tunnel's exit location. Masked like the other IPs;
    /// reads "multi-hop" during a two-hop connection.
    /// </summary>
    public string EgressIpDisplay
        => !IsConnected
            ? "Unavailable"
            : IsMultiHopConnected
                ? "multi-hop"
                : MaskIp(EgressIP);

    /// <summary>Returns the value when revealed, otherwise a placeholder that still shows the field exists.</summary>
    private string MaskIp(string? value)
    {
        // Null or empty values read "Unavailable" even when revealed, so the reveal toggle never
        // shows a blank field.
        if (string.IsNullOrEmpty(value)) return "Unavailable";
        return IsIpRevealed ? value : "Hidden";
    }

    // === Navigation ===

    /// <summary>
    /// Top-level page. The paywall is reached from Connect or Settings but returns to either,
    /// making <see cref="BackLabel"/> reflect the page actually being left.
    /// </summary>
    public string RootView => ActiveView switch
    {
        "Connect" or "Servers" or "Settings" => ActiveView,
        "Paywall" => "Connect",
        _ => "Settings"
    };

    /// <summary>
    /// Any view other than the three tabs, such as "Paywall" or "SplitTunnel", offers a back
    /// button.
    /// </summary>
    public bool CanGoBack => ActiveView is not ("Connect" or "Servers" or "Settings");

    public string BackLabel => ActiveView == "Paywall" ? "Back to Connect" : "Back to Settings";

    /// <summary>
    /// These views draw their own header, so no title is given; any other view uses its name as the
    /// title.
    /// </summary>
    public string? PageTitle => ActiveView is "SplitTunnel" or "MultiHop" or "Paywall" ? null : ActiveView;

    [RelayCommand] private void ToggleIpVisibility() => IsIpRevealed = !IsIpRevealed;
    [RelayCommand] private void ToggleTunnelDetails() => ShowTunnelDetails = !ShowTunnelDetails;
    [RelayCommand] private void ToggleLocations() => ShowLocations = !ShowLocations;

    [RelayCommand]
    private void ShowServerDetails(ServerInfo server)
    {
        // Re-reads the server by Id from the live list so details show current status. A server no
        // longer listed is shown as an offline copy (record `with`), which makes the action read
        // "Unavailable".
        DetailServer = Servers.FirstOrDefault(current => current.Id == server.Id)
            ?? server with { Online = false };
    }
    [RelayCommand] private void CloseServerDetails() => DetailServer = null;
    /// <summary>
    /// Re-checks CanConnectDetailServer at run time, since the command can still be invoked after
    /// the state changed.
    /// </summary>
    [RelayCommand] private Task ConnectDetailServerAsync()
        => CanConnectDetailServer ? ConnectToServerAsync(DetailServer!) : Task.CompletedTask;
    [RelayCommand] private void SelectSettingsTab(string? tab)
    {
        // Any other tab name is ignored, so SettingsTab only ever holds one of these three values.
        if (tab is "Connection" or "General" or "Account") SettingsTab = tab;
    }
    [RelayCommand] private void OpenConnectionSettings()
    {
        // The tab is set before navigating, so Settings opens directly on Connection.
        SettingsTab = "Connection";
        Navigate("Settings");
    }

    [RelayCommand]
    private void NavigateBack()
    {
        // Each back press closes only the innermost open layer, in this order: exit picker, server
        // details, locations, tunnel details, DNS editor, logout confirm. Only with none open does
        // the page change: Paywall returns to Connect, every other sub-page to Settings.
        if (IsExitPickerOpen) IsExitPickerOpen = false;
        else if (DetailServer != null) DetailServer = null;
        else if (ShowLocations) ShowLocations = false;
        else if (ShowTunnelDetails) ShowTunnelDetails = false;
        else if (IsDnsEditorOpen) CancelDnsEdit();
        else if (IsLogoutConfirmationOpen) IsLogoutConfirmationOpen = false;
        else if (CanGoBack) Navigate(ActiveView == "Paywall" ? "Connect" : "Settings");
    }

    /// <summary>Logging out goes behind a confirm rather than firing on one click.</summary>
    [RelayCommand] private void RequestLogout() => IsLogoutConfirmationOpen = true;
    [RelayCommand] private void CancelLogout() => IsLogoutConfirmationOpen = false;
    [RelayCommand]
    private async Task ConfirmLogoutAsync()
    {
        // The confirmation is closed before awaiting the logout, so it is not left on screen while
        // the session ends.
        IsLogoutConfirmationOpen = false;
        await LogoutAsync();
    }

    // === Commands ===

    [RelayCommand] private Task RetryServersAsync() => LoadServersAsync();
    [RelayCommand] private Task RetryAccountAsync() => LoadAccountAsync();
    [RelayCommand]
    private async Task RetryMultiHopAsync()
    {
        // Cleared first so a previous failure does not linger once the reload succeeds.
        MultiHopError = null;
        await LoadServersAsync();
        // A server load error takes priority; only with servers loaded is the chosen exit country
        // checked against those now available.
        if (ServersError != null) MultiHopError = ServersError;
        else if (!AvailableExitCountries.Contains(ExitCountry))
            MultiHopError = "Choose an available exit location before connecting.";
    }

    /// <summary>
    /// Concurrent execution keeps the command enabled while a connect is awaiting, so the same
    /// button can cancel or disconnect mid-operation.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task PrimaryActionAsync()
    {
        // The branches are tried in order, so one press does one thing: disconnect a recovering
        // link, cancel a connect, move to a pending location, disconnect, retry a failed server
        // load, or connect.
        if (!CanUsePrimaryAction) return;
        if (IsRecovering)
        {
            await DisconnectAsync();
        }
        else if (IsConnecting)
        {
            await CancelConnectAsync();
        }
        else if (HasPendingLocation)
        {
            await ConnectToServerAsync(SelectedServer!);
        }
        else if (IsConnected)
        {
            await DisconnectAsync();
        }
        else if (ServersError != null && Servers.Count == 0)
        {
            // An empty server list after a load error means there is nothing to connect to, so the
            // press retries the load instead.
            await LoadServersAsync();
        }
        else
        {
            await ConnectAsync();
        }
    }

    /// <summary>
    /// Raise exactly the presentation properties affected by the client connection state,
    /// so all surfaces cannot fall out of sync with each other.
    /// </summary>
    private void NotifyConnectionPresentation()
    {
        // XAML uses bindings exclusively, so make the WPF binding graph aware of dependent
        // presentation essentials whenever any upstream connection state changes.
        foreach (var property in new[]
        {
            nameof(IsConnectionBusy), nameof(IsMapConnectionActive), nameof(MapCountryCode),
            nameof(MapLocationLabel), nameof(MapLocationCode), nameof(IsMapVisible), nameof(MapCity),
            nameof(MapEncryptionStatus), nameof(HasPendingLocation), nameof(PrimaryActionTitle), nameof(CanUsePrimaryAction), nameof(ConnectionStatusTitle), nameof(ConnectionStatusDescription),
            nameof(SelectedLocationLabel), nameof(SelectedLocationTitle), nameof(SelectedLocationSubtitle),
            nameof(RecommendedActionTitle), nameof(CanQuickConnect),
            nameof(ServerDetailsActionTitle), nameof(CanConnectDetailServer),
            nameof(TunnelIpDisplay), nameof(EgressIpDisplay), nameof(SelectedLocationCode), nameof(IpRowLabel), nameof(IpRowValue),
            nameof(DetailsProtocolLabel), nameof(DetailsEncryptionLabel),
            nameof(ShieldBrush), nameof(CanChangeKillSwitch),
            nameof(KillSwitchSubtitle),
            nameof(IsTrafficHeld), nameof(VisibleError), nameof(VisibleLatency), nameof(ShowReconnectBanner)
        }) OnPropertyChanged(property);
        // Buttons which depend on ViewModel state must learn about the same transition.
        // Otherwise Cancel/Disconnect can stay disabled after Connect changes the state.
        PrimaryActionCommand.NotifyCanExecuteChanged();
        // These connect commands take part in the refresh so their enabled state follows the same
        // transitions as the primary action.
        ConnectToServerCommand.NotifyCanExecuteChanged();
        QuickConnectCommand.NotifyCanExecuteChanged();
        ConnectDetailServerCommand.NotifyCanExecuteChanged();
    }

    // === Page titles ===
    //
    // The Connect page header carries the brand name; every other page reads "Settings".
    public string OverlayTitle => ActiveView == "Connect" ? "VeldaLia" : "Settings";

    [RelayCommand]
    private void ClosePanel() => IsPanelOpen = false;

    // === Connection ID Persistence ===

    /// <summary>Backs <see cref="_currentConnectionId"/> and writes it through, so a relaunch can still find its session.</summary>
    private string? _connectionIdBacking;

    /// <summary>
    /// Every assignment is written through to the token store, so a relaunch can find the session.
    /// </summary>
    private string? _currentConnectionId
    {
        get => _connectionIdBacking;
        set
        {
            // Assigned before persisting, so a failed save is only logged and the in-memory id
            // still holds the new value.
            _connectionIdBacking = value;
            try { _tokens.SaveActiveConnectionId(value); }
            catch (Exception ex) { Logger.Warn("Persisting connection id failed: " + ex.Message); }
        }
    }

    // === Recover account (password reset with the recovery words, no email) ===

    private static ObservableCollection<RecoveryWordEntry> CreateRecoveryWords()
    {
        var words = new ObservableCollection<RecoveryWordEntry>();
        // Positions are 1-based; OnRecoveryWordChanged subtracts one to index RecoverWords.
        for (int i = 1; i <= RecoveryPhraseWords; i++) words.Add(new RecoveryWordEntry(i));
        return words;
    }

    /// <summary>
    /// Recovery shows only when signed out, not locked, past the welcome screen and in recover
    /// mode.
    /// </summary>
    public bool ShowRecover => !IsLoggedIn && !IsLocked && HasSeenWelcome && IsRecoverMode;

    public bool RecoverStepIsEmail => RecoverStep == 1;
    public bool RecoverStepIsPhrase => RecoverStep == 2;
    public bool RecoverStepIsPassword => RecoverStep == 3;
    public bool RecoverStepIsDone => RecoverStep == 4;
    /// <summary>
    /// Steps 1 to 3 are in progress; step 4 is the finished state.
    /// </summary>
    public bool RecoverStepIsActive => RecoverStep < 4;

    /// <summary>
    /// The word count is hidden while a notice is shown; editing a word clears the notice and
    /// brings the count back.
    /// </summary>
    public bool ShowRecoveryWordCount => RecoverNotice == null;

    // How many of the recovery words have been filled in.
    public int FilledRecoveryWords => RecoverWords.Count(w => !string.IsNullOrWhiteSpace(w.Value));
    /// <summary>
    /// The label counts entries holding non-whitespace text, so three filled entries read "3 of"
    /// followed by the phrase length.
    /// </summary>
    public string RecoveryWordCount => $"{FilledRecoveryWords} of {RecoveryPhraseWords} words";

    /// <summary>
    /// Trims the username before appending EmailDomain, while CanStartRecovery matches the
    /// untrimmed value against UsernameRegex.
    /// </summary>
    public string RecoverFullEmail => RecoverUsername.Trim() + EmailDomain;

    public bool CanStartRecovery => !IsRecoverBusy && UsernameRegex.IsMatch(RecoverUsername);
    public bool CanContinueRecoveryPhrase => FilledRecoveryWords == RecoveryPhraseWords;
    /// <summary>
    /// Needs at least 8 characters and an exact match: "abcdefg" (7 characters) keeps Complete
    /// disabled even when both fields agree.
    /// </summary>
    public bool CanCompleteRecovery => !IsRecoverBusy && RecoverNewPassword.Length >= 8 && RecoverNewPassword == RecoverConfirmPassword;
    // Stays null while the confirmation field is empty, so no error shows until there is a
    // second value to compare against.
    public string? RecoverConfirmPasswordError =>
        !string.IsNullOrEmpty(RecoverConfirmPassword) && RecoverNewPassword != RecoverConfirmPassword
            ? "Passwords don't match"
            : null;

    /// <summary>
    /// Reacts to a change of one recovery word: a value holding several words is spread into
    /// this and the following segments, then the count and Continue state are refreshed.
    /// </summary>
    private void OnRecoveryWordChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only to Value changes raised by a word entry.
        if (e.PropertyName != nameof(RecoveryWordEntry.Value) || sender is not RecoveryWordEntry origin)
            return;

        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs of
        // spaces, so "apple   pear" yields two parts.
        var parts = origin.Value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 1)
        {
            // Pasting several words into the entry at position 3 gives start 2, so the words land
            // in positions 3, 4, 5 and so on. Words past the last entry are dropped by the bound
            // check. Each write holds one word, so a change notification it raises re-enters this
            // handler without spreading again.
            int start = origin.Position - 1;
            for (int i = 0; i < parts.Length && start + i < RecoverWords.Count; i++)
                RecoverWords[start + i].Value = parts[i].ToLowerInvariant();
        }
        // Any edit clears a paste notice, so the word count shows again.
        RecoverNotice = null;
        OnPropertyChanged(nameof(FilledRecoveryWords));
        OnPropertyChanged(nameof(RecoveryWordCount));
        OnPropertyChanged(nameof(CanContinueRecoveryPhrase));
    }

    private void HookRecoveryWords()
    {
        // OpenRecover runs every time recovery is opened; the flag keeps each entry from getting a
        // second handler, which would double every refresh.
        if (_recoveryWordsHooked) return;
        foreach (var w in RecoverWords) w.PropertyChanged += OnRecoveryWordChanged;
        _recoveryWordsHooked = true;
    }

    [RelayCommand]
    private void OpenRecover()
    {
        // Drops any sign-in in progress so its results cannot land while recovery is shown.
        AbandonAuthentication();
        HookRecoveryWords();
        AuthError = null;
        RecoverError = null;
        RecoverNotice = null;
        RecoverStep = 1;
        // Pre-fill from the persisted last-login identity when available.
        RecoverUsername = Email; // Pre-fill from the persisted last-login identity when available.
        RecoverNewPassword = "";
        RecoverConfirmPassword = "";
        // Clearing the envelope and address stops CompleteRecoveryAsync, which requires an
        // envelope, from reusing data from an earlier attempt.
        _recoverEnvelope = null;
        _recoverEmail = "";
        // Handlers are already hooked by this point, so clearing the words also refreshes the
        // count and Continue state.
        foreach (var w in RecoverWords) w.Value = "";
        IsRecoverMode = true;
    }

    [RelayCommand]
    private void CloseRecover()
    {
        // Clears the secret fields but keeps step, username and envelope; OpenRecover resets those
        // on the next open.
        IsRecoverMode = false;
        RecoverNewPassword = "";
        RecoverConfirmPassword = "";
        foreach (var w in RecoverWords) w.Value = "";
    }

    [RelayCommand]
    private async Task StartRecoveryAsync()
    {
        if (!CanStartRecovery) return;
        IsRecoverBusy = true;
        RecoverError = null;
        try
        {
            // The address is captured once, so the value sent here and the value stored for
            // completion agree even if the username field changes during the await.
            var email = RecoverFullEmail;
            _recoverEnvelope = await _api.RecoveryStartAsync(email);
            _recoverEmail = email;
            // The step moves only after the envelope arrives; a failure keeps the user on the
            // email step.
            RecoverStep = 2;
        }
        catch (Exception ex)
        {
            // API errors show the server's message; any other failure gets a generic one.
            RecoverError = ex is ApiException apiEx ? apiEx.Message : "Could not start recovery";
        }
        finally
        {
            IsRecoverBusy = false;
        }
    }

    [RelayCommand]
    private void ContinueRecoveryPhrase()
    {
        // Guarded here as well as by the binding, so all words must be filled before moving to the
        // password step.
        if (!CanContinueRecoveryPhrase) return;
        RecoverError = null;
        RecoverStep = 3;
    }

    [RelayCommand]
    private void BackRecoveryStep()
    {
        RecoverError = null;
        // Steps back one at a time and never below 1; words and envelope are kept.
        if (RecoverStep > 1) RecoverStep--;
    }

    [RelayCommand]
    private void PasteRecoveryPhrase()
    {
        string text;
        // Any clipboard read failure is treated as empty text, which gives the "Nothing to paste"
        // notice.
        try { text = Clipboard.GetText(); }
        catch { text = ""; }
        var parts = text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            RecoverNotice = "Nothing to paste from the clipboard.";
            return;
        }
        // All or nothing: a wrong word count leaves every entry as it was.
        if (parts.Length != RecoveryPhraseWords)
        {
            RecoverNotice = $"Clipboard holds {parts.Length} words, expected {RecoveryPhraseWords}.";
            return;
        }
        for (int i = 0; i < RecoveryPhraseWords; i++)
            RecoverWords[i].Value = parts[i].ToLowerInvariant();
        RecoverNotice = null;
    }

    [RelayCommand]
    private async Task CompleteRecoveryAsync()
    {
        // Requires the envelope from StartRecoveryAsync; without it there is nothing to complete
        // against.
        if (!CanCompleteRecovery || _recoverEnvelope == null) return;
        IsRecoverBusy = true;
        RecoverError = null;
        try
        {
            // Words are trimmed and lower-cased again, since typed entries are stored as entered.
            var words = RecoverWords.Select(w => w.Value.Trim().ToLowerInvariant()).ToList();
            await _api.RecoveryCompleteAsync(_recoverEmail, _recoverEnvelope, words, RecoverNewPassword);
            // Secrets are cleared only after success; on failure they stay so the user can correct
            // one word and retry.
            RecoverNewPassword = "";
            RecoverConfirmPassword = "";
            foreach (var w in RecoverWords) w.Value = "";
            RecoverStep = 4;
        }
        catch (ApiException apiEx)
        {
            RecoverError = apiEx.Message;
        }
        catch (VeldaLia.Crypto.MailKeys.IntegrityException iex)
        {
            // Signature / recovery-key mismatch.
            RecoverError = iex.Message;
        }
        catch (Exception)
        {
            // Any other failure is reported as a phrase mismatch.
            RecoverError = "That recovery phrase does not match this address.";
        }
        finally
        {
            IsRecoverBusy = false;
        }
    }

    [RelayCommand]
    private void FinishRecovery()
    {
        // Carries the recovered username into the login form before leaving recovery.
        Email = RecoverUsername;
        CloseRecover();
    }

    // === Login / register ===

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Stops a second submission while a manual or passkey sign-in, a recovery-email prompt or
        // a 2FA prompt is already open.
        if (IsAuthLoading || IsBiometricBusy || NeedsRecoveryEmail || Needs2FA) return; // a sign-in (manual or passkey) already in flight
        if (!IsEmailValid)
        {
            AuthError = "Enter a valid username (2-20 chars: lowercase letters, numbers, . _ -)";
            return;
        }
        // Length, confirmation and terms are checked only when registering; plain sign-in sends
        // the password as typed.
        if (IsRegisterMode && Password.Length < 8)
        {
            AuthError = "Password must be at least 8 characters";
            return;
        }
        if (IsRegisterMode && Password != ConfirmPassword)
        {
            AuthError = "Passwords don't match";
            return;
        }
        if (IsRegisterMode && !AgreedToTerms)
        {
            AuthError = "Please accept the Privacy Policy and Terms of Service";
            return;
        }
        SessionNotice = null; // a fresh hand-typed sign-in starts a fresh story
        // The credentials are kept so VerifyRecoveryEmailAsync can resubmit them with a recovery
        // proof.
        _pendingAuthentication = new PendingAuthentication(FullEmail, Password, IsRegisterMode);
        await SubmitPendingAuthenticationAsync();
    }

    private async Task SubmitPendingAuthenticationAsync(RecoveryProof? proof = null)
    {
        // Snapshot so a concurrent reset of the field does not change what this call submits.
        var pending = _pendingAuthentication;
        if (pending == null) return;
        // The generation and token from this call mark this attempt; after each await,
        // OwnsAuthentication decides whether its results may still touch state.
        var work = BeginAuthenticationWork();
        try
        {
            if (pending.Register)
            {
                var captcha = await _requestCaptcha();
                // A null captcha ends the attempt quietly, leaving no error.
                if (!OwnsAuthentication(work.Generation) || captcha == null) return;
                await _api.RegisterAsync(
                    pending.Email, pending.Password, captcha, recovery: proof, ct: work.CancellationToken);
                if (!OwnsAuthentication(work.Generation)) return;
                // A new registration is marked for the free onboarding flow for this account.
                _pendingOnboardingFlow = OnboardingFlow.Free;
                _pendingOnboardingAccount = pending.Email;
            }
            else
            {
                var resp = await _api.LoginAsync(
                    pending.Email, pending.Password, recovery: proof, ct: work.CancellationToken);
                if (!OwnsAuthentication(work.Generation)) return;
                if (resp.Requires2fa)
                {
                    // 2FA returns before CompleteLoginAsync; the session finishes through the
                    // second-factor path instead.
                    BeginTwoFactor(resp, DefaultTwoFactorPrompt);
                    return;
                }
            }

            // Reached after a registration or a login without 2FA.
            await CompleteLoginAsync();
        }
        // The server requires a recovery proof before these credentials can sign in.
        catch (ApiException apiEx) when (apiEx.IsRecoveryRequired)
        {
            if (!OwnsAuthentication(work.Generation)) return;
            // A new recovery reference resets the sent flag, code and status; the same reference
            // keeps them, so the user can carry on with a code already sent.
            if (RecoveryReference != apiEx.RecoveryRef)
            {
                RecoveryCodeSent = false;
                RecoveryEmailCode = "";
                // A status from a previous recovery reference must not contradict this transaction.
                RecoveryStatus = null;
            }
            RecoveryReference = apiEx.RecoveryRef;
            // Shows the recovery-email prompt; the pending credentials stay stored for the later
            // resubmission.
            NeedsRecoveryEmail = true;
            NotifyRecoveryActions();
        }
        catch (OperationCanceledException) when (work.CancellationToken.IsCancellationRequested) { }
        catch (Exception ex) { if (OwnsAuthentication(work.Generation)) AuthError = ex.Message; }
        finally { if (OwnsAuthentication(work.Generation)) IsAuthLoading = false; }
    }

    [RelayCommand]
    private async Task SendRecoveryEmailCodeAsync()
    {
        // Guarded so the send cannot run unless the current state allows it.
        if (!CanSendRecoveryEmailCode) return;
        // Email and reference are captured, and previous code state cleared, before the await, so
        // the request matches what was on screen.
        var email = RecoveryEmail.Trim();
        var reference = RecoveryReference;
        RecoveryEmailCode = "";
        RecoveryCodeSent = false;
        RecoveryStatus = null;
        var work = BeginAuthenticationWork();
        try
        {
            await _api.SendRecoveryEmailCodeAsync(email, reference, work.CancellationToken);
            if (!OwnsAuthentication(work.Generation)) return;
            // Marked as sent only after the call succeeds and this attempt still owns
            // authentication.
            RecoveryCodeSent = true;
            RecoveryStatus = "Code sent. Check your recovery email.";
        }
        catch (OperationCanceledException) when (work.CancellationToken.IsCancellationRequested) { }
        catch (Exception ex) { if (OwnsAuthentication(work.Generation)) AuthError = ex.Message; }
        finally { if (OwnsAuthentication(work.Generation)) IsAuthLoading = false; }
    }

    [RelayCommand]
    private Task VerifyRecoveryEmailAsync()
    {
        if (!CanVerifyRecoveryEmail) return Task.CompletedTask;
        // Resubmits the stored credentials together with the proof;
        // SubmitPendingAuthenticationAsync exits quietly if none are pending.
        return SubmitPendingAuthenticationAsync(new RecoveryProof(
            RecoveryEmail.Trim(),
            RecoveryEmailCode,
            RecoveryReference));
    }

    [RelayCommand]
    private void CancelRecoveryEmail()
    {
        // Cancelling the recovery email drops the whole pending sign-in.
        AbandonAuthentication();
        AuthError = null;
    }

    [RelayCommand]
    private void OpenLostFactorRecovery()
    {
        // Only available during 2FA with a temporary token held and no verification or passkey
        // call running.
        if (!Needs2FA || IsAuthLoading || IsPasskeyBusy || string.IsNullOrEmpty(_pendingTempToken))
            return;
        ResetLostFactorRecovery();
        NeedsLostFactorRecovery = true;
        TotpCode = "";
        AuthError = null;
        // Raised by hand so bindings re-read both after the recovery flag changes.
        OnPropertyChanged(nameof(CanVerify2FA));
        OnPropertyChanged(nameof(CanUsePasskey));
    }

    [RelayCommand]
    private void BackFromLostFactorRecovery()
    {
        // Cancels any send or verify in flight before resetting, so a late reply is ignored.
        CancelAuthenticationWork();
        ResetLostFactorRecovery();
        AuthError = null;
        OnPropertyChanged(nameof(CanVerify2FA));
        OnPropertyChanged(nameof(CanUsePasskey));
    }

    /// <summary>
    /// Both lost-factor calls bind the original temp token.
    /// </summary>
    [RelayCommand]
    private async Task SendLostFactorCodeAsync()
    {
        if (!CanSendLostFactorCode) return;
        // The token is captured before the await, so the later call uses the same token.
        var tempToken = _pendingTempToken!;
        LostFactorCode = "";
        LostFactorCodeSent = false;
        LostFactorStatus = null;
        var work = BeginAuthenticationWork();
        try
        {
            await _api.SendLost2FACodeAsync(tempToken, work.CancellationToken);
            if (!OwnsAuthentication(work.Generation)) return;
            LostFactorCodeSent = true;
            LostFactorStatus = "Code sent to your existing recovery email.";
        }
        catch (OperationCanceledException) when (work.CancellationToken.IsCancellationRequested) { }
        catch (ApiException apiEx) when (IsExpiredTwoFactor(apiEx))
        {
            // An expired temporary token ends the attempt through ExpireAuthentication instead of
            // showing the raw error.
            if (OwnsAuthentication(work.Generation)) ExpireAuthentication();
        }
        catch (Exception ex) { if (OwnsAuthentication(work.Generation)) AuthError = ex.Message; }
        finally { if (OwnsAuthentication(work.Generation)) IsAuthLoading = false; }
    }

    [RelayCommand]
    private async Task VerifyLostFactorCodeAsync()
    {
        if (!CanVerifyLostFactorCode) return;
        var tempToken = _pendingTempToken!;
        var code = LostFactorCode;
        var work = BeginAuthenticationWork();
        try
        {
            await _api.VerifyLost2FAAsync(tempToken, code, work.CancellationToken);
            if (!OwnsAuthentication(work.Generation)) return;
            // A verified code finishes the sign-in like a successful second factor.
            await CompleteLoginAsync();
        }
        catch (OperationCanceledException) when (work.CancellationToken.IsCancellationRequested) { }
        catch (ApiException apiEx) when (IsExpiredTwoFactor(apiEx))
        {
            if (OwnsAuthentication(work.Generation)) ExpireAuthentication();
        }
        catch (Exception ex) { if (OwnsAuthentication(work.Generation)) AuthError = ex.Message; }
        finally { if (OwnsAuthentication(work.Generation)) IsAuthLoading = false; }
    }

    /// <summary>Expiry is not an authenticated app session: destroy every 2FA/proof secret and restart cleanly.</summary>
    private void ExpireAuthentication()
    {
        // Abandoning drops the pending credentials and 2FA state; the password field is cleared
        // too, so the next sign-in starts from scratch.
        AbandonAuthentication();
        Password = "";
        AuthError = "Verification session expired. Please sign in again.";
    }

    [RelayCommand]
    private void OpenEmailReset()
    {
        try
        {
            // Shell execution is needed to hand the address to the default browser.
            Process.Start(new ProcessStartInfo("https://app.mailvault.example/app/recover") { UseShellExecute = true });
        }
        catch (Exception)
        {
            // The address is spelled out so the user can open it by hand.
            RecoverError = "Could not open your browser. Visit app.mailvault.example/app/recover to reset with email.";
        }
    }

    /// <summary>
    /// Stores the credentials of a verified login for the biometric fast path. Skipped when
    /// biometric login is disabled or unavailable, or when either value is empty.
    /// </summary>
    private void TrySaveBiometricCredentials(string email, string password)
    {
        // Nothing is stored unless biometric login is both enabled and available.
        if (!BiometricLoginEnabled || !BiometricAvailable) return;
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) return;

        // A failed save is only logged; sign-in itself is not affected.
        try { _biometricCreds.Save(email, password); }
        catch (Exception ex) { Logger.Warn($"Could not save biometric credentials: {ex.Message}"); }
        // Raised even after a failed save, so the biometric button reflects whatever the store now
        // holds.
        OnPropertyChanged(nameof(CanSignInWithBiometric));
    }

    /// <summary>
    /// Ends the session.
    /// </summary>
    [RelayCommand]
    private async Task LogoutAsync()
    {
        // Begin and end are paired through finally, so EndSessionExit runs even when
        // LogoutCoreAsync throws.
        BeginSessionExit();
        try
        {
            await LogoutCoreAsync();
        }
        finally
        {
            EndSessionExit();
        }
    }
}
