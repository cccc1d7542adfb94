/*
 * Drives the sign-in screen and several settings panels of the main view model: password and
 * Windows Hello sign-in, recovery-email and lost-factor steps, the second-factor challenge by
 * six-digit code or passkey, then the exit-server picker, multi-hop and kill-switch displays and
 * the split-tunnel app and route lists. Async sign-in work is fenced by _authenticationVersion:
 * BeginAuthenticationWork and CancelAuthenticationWork both bump it, and code after an await
 * checks OwnsAuthentication so a superseded call returns without touching state.
 * _pendingAuthentication carries the submitted email, password and mode through the challenges
 * until CompleteLoginAsync consumes it or AbandonAuthentication drops it. Most members here are
 * computed getters with no backing field, so they only refresh when code raises OnPropertyChanged
 * for them by name, as NotifyRecoveryActions and NotifyBlockedState do.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VeldaLia.Models;
using VeldaLia.Services;
using VeldaLia.Views;

namespace VeldaLia.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
    {
        // ---- AUTH ACTIONS ----
        [RelayCommand]
        private void SignInWithPassword()
        {
            // Leaves biometric mode explicitly: the next sign-in asks for email and
            // password again.
            _tokens.Clear();
            // Clearing the tokens and both flags drops any lock screen and signed-in view
            // together, so the form is shown for a fresh sign-in; BiometricError is cleared so an
            // old Hello message doesn't stay on it.
            IsLocked = false;
            IsLoggedIn = false;
            BiometricError = null;
        }

        /// <summary>
        /// Needs both OS support and stored credentials; a raw property, so callers raise change
        /// notifications for it by hand after saving or clearing credentials.
        /// </summary>
        public bool CanSignInWithBiometric => BiometricAvailable && _biometricCreds.HasCredentials;

        /// <summary>
        /// Signs in by Windows Hello and then replays the stored email and password through the
        /// normal submit path. The version and the form's email and password are captured before
        /// the prompt because it can stay open a long time; if another flow bumps the version or
        /// either field is edited meanwhile, the result is dropped. A failed submit clears the
        /// stored credentials, except when the server only asks for a recovery email, so they stay
        /// usable after that step.
        /// </summary>
        [RelayCommand]
        private async Task SignInWithBiometricAsync()
        {
            // Any of these states means another step owns the form, so the command does nothing
            // rather than starting a second sign-in alongside it.
            if (IsBiometricBusy || IsAuthLoading || NeedsRecoveryEmail || Needs2FA || IsRegisterMode) return;
            if (!_biometricCreds.HasCredentials)
            {
                AuthError = "No saved credentials. Sign in once with email and password to enable Windows Hello.";
                return;
            }
            var version = _authenticationVersion;
            var initialEmail = Email;
            var initialPassword = Password;
            IsBiometricBusy = true;
            BiometricError = null;
            AuthError = null;
            try
            {
                var ok = await BiometricAuthService.AuthenticateAsync("Sign in to VeldaLia");
                // OwnsAuthentication is false once the view model is disposed or a cancel has
                // bumped the version, so a late Hello result can't overwrite newer state.
                if (!OwnsAuthentication(version) || initialEmail != Email || initialPassword != Password) return;
                if (!ok)
                {
                    BiometricError = "Verification was cancelled or failed.";
                    return;
                }

                var email = _biometricCreds.Email;
                var password = _biometricCreds.Password;
                // Empty values mean the store gave back nothing usable; the store is wiped and
                // CanSignInWithBiometric is raised by hand, since it is a computed property.
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                {
                    AuthError = "Saved credentials are unreadable. Please sign in with email and password.";
                    _biometricCreds.Clear();
                    OnPropertyChanged(nameof(CanSignInWithBiometric));
                    return;
                }

                var emailCopy = new string(email.AsSpan());
                var passwordCopy = new string(password.AsSpan());
                // Filling Email and Password with the values of the pending record keeps
                // InvalidateEditedAuthentication from seeing an edit; the field shows only the
                // username, while the record keeps the full email.
                Email = UsernameFromEmail(emailCopy);
                Password = passwordCopy;
                _pendingAuthentication = new PendingAuthentication(emailCopy, passwordCopy, false);
                await SubmitPendingAuthenticationAsync();
                if (AuthError is not null && !NeedsRecoveryEmail)
                {
                    _biometricCreds.Clear();
                    OnPropertyChanged(nameof(CanSignInWithBiometric));
                }
            }
            finally
            {
                // In finally so an exception from the submit still frees the Hello button.
                IsBiometricBusy = false;
            }
        }

        [RelayCommand]
        private void MarkWelcomeSeen()
        {
            // The flag is set before the registry write so the welcome screen closes even when the
            // write fails; a swallowed failure only loses the setting for the next start.
            HasSeenWelcome = true;
            try
            {
                // CreateSubKey opens the key or creates it when missing; the null check covers a
                // null return.
                using var key = Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
                key?.SetValue("HasSeenWelcome", 1, RegistryValueKind.DWord);
            }
            catch { /* a failure to persist must not crash */ }
        }

        // ---- RECOVERY EMAIL ----
        public bool CanSendRecoveryEmailCode => NeedsRecoveryEmail && !IsAuthLoading && IsRecoveryEmailValid &&
            !string.IsNullOrWhiteSpace(RecoveryReference);

        /// <summary>
        /// Enabled only after a code was sent and both the email and the code are well formed, so
        /// verify can't run before send.
        /// </summary>
        public bool CanVerifyRecoveryEmail => NeedsRecoveryEmail && !IsAuthLoading && RecoveryCodeSent &&
            IsRecoveryEmailValid && IsSixDigitCode(RecoveryEmailCode);

        public string RecoveryVerifyButtonText => _pendingAuthentication?.Register == true
            ? "Verify and sign up" : "Verify and sign in";

        public string RecoverySendButtonText => RecoveryCodeSent ? "Resend code" : "Send code";

        public string? RecoveryCodeHint => RecoveryCodeSent && !IsSixDigitCode(RecoveryEmailCode)
            ? "Enter the 6-digit code from your recovery email." : null;

        public bool IsRecoveryEmailValid =>
            System.Net.Mail.MailAddress.TryCreate(RecoveryEmail.Trim(), out var recoveryEmail) &&
            recoveryEmail.Address == RecoveryEmail.Trim() && recoveryEmail.Host.Contains('.') &&
            !recoveryEmail.Host.Equals("dravetra.me", StringComparison.OrdinalIgnoreCase);

        // ---- LOST AUTHENTICATOR / RECOVERY PHRASE ----
        public bool CanSendLostFactorCode => NeedsLostFactorRecovery && !IsAuthLoading &&
            !string.IsNullOrEmpty(_pendingTempToken);

        /// <summary>
        /// Builds on CanSendLostFactorCode, so it also needs the lost-factor mode, no running
        /// request and a temporary token.
        /// </summary>
        public bool CanVerifyLostFactorCode => CanSendLostFactorCode && LostFactorCodeSent && IsSixDigitCode(LostFactorCode);

        public string LostFactorSendButtonText => LostFactorCodeSent ? "Resend code" : "Send code";

        public string? LostFactorCodeHint => LostFactorCodeSent && !IsSixDigitCode(LostFactorCode)
            ? "Enter the 6-digit code sent to your recovery email." : null;

        /// <summary>
        /// Only ASCII 0 to 9 count: "123456" passes, "12345" and "12 456" fail, and so do digits
        /// from other scripts that char.IsDigit would accept.
        /// </summary>
        private static bool IsSixDigitCode(string code) =>
            code.Length == 6 && code.All(c => c is >= '0' and <= '9');

        /// <summary>
        /// Raises change for every recovery and lost-factor getter, none of which has a backing
        /// field; call it after changing any value they read.
        /// </summary>
        private void NotifyRecoveryActions()
        {
            OnPropertyChanged(nameof(CanSendRecoveryEmailCode));
            OnPropertyChanged(nameof(CanVerifyRecoveryEmail));
            OnPropertyChanged(nameof(RecoveryCodeHint));
            OnPropertyChanged(nameof(RecoverySendButtonText));
            OnPropertyChanged(nameof(RecoveryVerifyButtonText));
            OnPropertyChanged(nameof(CanSendLostFactorCode));
            OnPropertyChanged(nameof(CanVerifyLostFactorCode));
            OnPropertyChanged(nameof(LostFactorCodeHint));
            OnPropertyChanged(nameof(LostFactorSendButtonText));
        }

        // ---- TOTP ----
        private (long Generation, CancellationToken CancellationToken) BeginAuthenticationWork()
        {
            // Cancelling first means only one authentication request is tracked at a time: the
            // previous token is cancelled and its version retired before the new one is handed
            // out.
            CancelAuthenticationWork();
            _authenticationCts = new CancellationTokenSource();
            IsAuthLoading = true;
            AuthError = null;
            // The returned version is the one just bumped by CancelAuthenticationWork, e.g. 4
            // becomes 5, and the caller later compares against 5.
            return (_authenticationVersion, _authenticationCts.Token);
        }

        /// <summary>
        /// A call that began at version 5 loses ownership as soon as anything cancels or begins new
        /// work (version 6) or the view model is disposed.
        /// </summary>
        private bool OwnsAuthentication(long version) => !_disposed && version == _authenticationVersion;

        private void CancelAuthenticationWork()
        {
            // Bumping the version before cancelling means code that resumes because of the cancel
            // already fails OwnsAuthentication.
            _authenticationVersion++;
            _authenticationCts?.Cancel();
            _authenticationCts?.Dispose();
            _authenticationCts = null;
            // Cleared here so a cancelled call, which no longer owns the version, need not clear
            // the loading flag itself.
            IsAuthLoading = false;
        }

        private void ResetRecoveryEmail()
        {
            NeedsRecoveryEmail = false;
            // The chained assignment sets both fields to the empty string.
            RecoveryEmail = RecoveryEmailCode = "";
            RecoveryReference = null;
            RecoveryCodeSent = false;
            RecoveryStatus = null;
        }

        private void ResetLostFactorRecovery()
        {
            NeedsLostFactorRecovery = false;
            LostFactorCode = "";
            LostFactorCodeSent = false;
            LostFactorStatus = null;
        }

        /// <summary>
        /// Drops the whole pending attempt: cancels any in-flight request, forgets the submitted
        /// credentials and resets the recovery, lost-factor and two-factor state so the form
        /// returns to its first step.
        /// </summary>
        private void AbandonAuthentication()
        {
            CancelAuthenticationWork();
            _pendingAuthentication = null;
            ResetRecoveryEmail();
            ResetLostFactorRecovery();
            ResetTwoFactorChallenge();
        }

        private void InvalidateEditedAuthentication()
        {
            // The temporary session may send a real code. If the user changes the
            // email or mode before the challenge ends, it is dropped before other input is taken.
            var pending = _pendingAuthentication;
            if (pending is null || IsLoggedIn) return;
            // Built the same way as FullEmail, so editing the username from "anna" to "ana" makes
            // it differ from pending.Email and the attempt is abandoned.
            var fullEmail = $"{Email.Trim()}{EmailDomain}";
            // In registration mode a changed confirm password or unticked terms also abandons the
            // attempt, not only a changed email, password or mode.
            if (pending.Email != fullEmail || pending.Password != Password ||
                pending.Register != IsRegisterMode ||
                (pending.Register && (ConfirmPassword != pending.Password || !AgreedToTerms)))
                AbandonAuthentication();
        }

        /// <summary>
        /// Email holds only the username; it is trimmed before EmailDomain is appended, so
        /// surrounding spaces don't end up inside the address.
        /// </summary>
        public string FullEmail => $"{Email.Trim()}{EmailDomain}";

        /// <summary>Inverse of <see cref="FullEmail"/>: "fulano@dravetra.me" ->
        /// "fulano". Emails on another domain (which shouldn't happen, since the
        /// API only creates @dravetra.me accounts) go back into the field whole.</summary>
        private static string UsernameFromEmail(string email) =>
            email.EndsWith(EmailDomain, StringComparison.OrdinalIgnoreCase)
                ? email[..^EmailDomain.Length]
                : email;

        /// <summary>
        /// An empty field shows no error text, while IsEmailValid still decides from the regex
        /// alone whether the action button is enabled.
        /// </summary>
        public string? EmailError => string.IsNullOrEmpty(Email) || UsernameRegex.IsMatch(Email)
            ? null
            : "2-20 chars: lowercase letters, numbers, . _ -";

        /// <summary>
        /// Only registration shows the 8-character minimum; sign-in accepts any non-empty password,
        /// matching IsAuthActionEnabled.
        /// </summary>
        public string? PasswordHint => IsRegisterMode && !string.IsNullOrEmpty(Password) && Password.Length < 8
            ? "Password must be at least 8 characters"
            : null;

        public string? ConfirmPasswordError => IsRegisterMode && !string.IsNullOrEmpty(ConfirmPassword) &&
            Password != ConfirmPassword
            ? "Passwords don't match"
            : null;

        public bool HasPassword => !string.IsNullOrEmpty(Password);
        public bool HasConfirmPassword => !string.IsNullOrEmpty(ConfirmPassword);

        /// <summary>
        /// Off while any request, Hello prompt or challenge is active. Registration needs a valid
        /// username, at least 8 characters, a matching confirm field and accepted terms; sign-in
        /// needs a valid username and any non-empty password.
        /// </summary>
        public bool IsAuthActionEnabled => !IsAuthLoading && !IsBiometricBusy &&
                                          !NeedsRecoveryEmail && !Needs2FA &&
            (IsRegisterMode
                ? IsEmailValid && Password.Length >= 8 && Password == ConfirmPassword && AgreedToTerms
                : IsEmailValid && !string.IsNullOrEmpty(Password));

        public bool IsEmailValid => UsernameRegex.IsMatch(Email);   // username only (no @)

        /// <summary>
        /// Blocked during the lost-factor step, so an authenticator code can't be sent while the
        /// form expects the recovery-email code.
        /// </summary>
        public bool CanVerify2FA => !IsAuthLoading && !IsPasskeyBusy &&
            !NeedsLostFactorRecovery && IsSixDigitCode(TotpCode);

        private void BeginTwoFactor(LoginResponse response, string prompt = DefaultTwoFactorPrompt)
        {
            // Without the temporary token neither a code nor a passkey can be verified, so the
            // caller gets an exception instead of a challenge that can't finish.
            if (string.IsNullOrWhiteSpace(response.TempToken))
                throw new InvalidOperationException("Verification session is missing. Please sign in again.");
            ResetRecoveryEmail(); ResetLostFactorRecovery(); _pendingTempToken = response.TempToken;
            TotpCode = "";
            HasPasskey = response.HasPasskey;
            HasTotp = response.HasTotp;
            // With TOTP the given prompt is used; otherwise the prompt says a passkey is the only
            // option, or that no usable passkey is available here.
            TwoFactorPrompt = HasTotp ? prompt : ShowPasskeyOption ? PasskeyOnlyPrompt : PasskeyUnavailablePrompt;
            Needs2FA = true;
            // With no code factor the passkey prompt starts at once; BeginInvoke queues it so it
            // runs after this method returns and Needs2FA is already set.
            if (!HasTotp && ShowPasskeyOption)
                Application.Current?.Dispatcher.BeginInvoke(() => SignInWithPasskeyCommand.Execute(null));
        }

        private async Task CompleteLoginAsync()
        {
            Interlocked.Increment(ref _dataGeneration);
            _pendingTempToken = null;
            Needs2FA = false;
            HasPasskey = false;
            HasTotp = true;
            TotpCode = "";
            TwoFactorPrompt = DefaultTwoFactorPrompt;
            // The pending record is read before it is cleared below; FullEmail and Password are
            // only fallbacks when no record exists.
            var email = _pendingAuthentication?.Email ?? FullEmail;
            _tokens.SaveAccountEmail(email);
            var pwdForBiometric = _pendingAuthentication?.Password ?? Password;
            _pendingAuthentication = null;
            ResetRecoveryEmail(); ResetLostFactorRecovery();
            // Rewrites the field from the email actually used, which for a Hello sign-in came from
            // the stored credentials.
            Email = UsernameFromEmail(email);
            ConfirmPassword = "";
            AgreedToTerms = false;
            Interlocked.Exchange(ref _sessionRevokedHandled, 0);
            _upsellPrompts.NoteSignIn(_tokens.SessionGeneration);
            IsLoggedIn = true;
            Password = "";
            // The session generation is taken before loading; if IsLoggedIn turns false or the
            // generation changes while LoadDataAsync runs, the password is not saved for Windows
            // Hello.
            var generation = _tokens.SessionGeneration;
            await LoadDataAsync();
            if (IsLoggedIn && _tokens.SessionGeneration == generation)
                TrySaveBiometricCredentials(email, pwdForBiometric);

            await OfferSignInUpsellAsync();
        }

        // ---- PASSKEYS ----
        public bool ShowPasskeyOption => HasPasskey && PasskeyService.IsAvailable;

        public bool CanUsePasskey => !IsPasskeyBusy && !IsAuthLoading && !NeedsLostFactorRecovery;

        [RelayCommand]
        private async Task SignInWithPasskeyAsync()
        {
            // The temporary token is read before BeginAuthenticationWork, and that same value goes
            // to both WebAuthn calls even if a new challenge replaces the field meanwhile.
            if (!CanUsePasskey || _pendingTempToken is null) return;
            var tempToken = _pendingTempToken;
            var work = BeginAuthenticationWork();
            IsPasskeyBusy = true;
            try
            {
                var options = await _api.WebAuthnBeginAsync(tempToken, work.CancellationToken);
                // Checked after each await: the begin call, the Windows dialog and the finish call
                // can each outlast an edit that abandons the attempt.
                if (!OwnsAuthentication(work.Generation)) return;
                var assertion = await PasskeyService.GetAssertionAsync(options, MainWindowHandle());
                if (!OwnsAuthentication(work.Generation)) return;
                await _api.WebAuthnFinishAsync(tempToken, assertion, work.CancellationToken);
                if (OwnsAuthentication(work.Generation)) await CompleteLoginAsync();
            }
            catch (PasskeyException ex) when (ex.Cancelled)
            {
                // Cancelling the Windows Hello dialog is not an error: the user can use
                // the app's code or try another passkey without leaving the session.
            }
            catch (OperationCanceledException) when (work.CancellationToken.IsCancellationRequested)
            {
                // Signing out or changing the email cancelled a stale verification.
            }
            catch (ApiException ex) when (IsExpiredTwoFactor(ex))
            {
                // An expired challenge is acted on only by the call that still owns the attempt.
                if (OwnsAuthentication(work.Generation)) ExpireAuthentication();
            }
            catch (Exception ex)
            {
                if (OwnsAuthentication(work.Generation)) AuthError = ex.Message;
            }
            finally
            {
                IsPasskeyBusy = false;
                // A newer attempt owns IsAuthLoading, so only the owner clears it; for a cancelled
                // attempt CancelAuthenticationWork already cleared it.
                if (OwnsAuthentication(work.Generation)) IsAuthLoading = false;
            }
        }

        /// <summary>The passkey dialog is owned by the main window, so it doesn't
        /// appear as a loose prompt outside the flow.</summary>
        private static nint MainWindowHandle() =>
            Application.Current?.MainWindow is { } main
                ? new System.Windows.Interop.WindowInteropHelper(main).Handle : nint.Zero;

        // ---- PASSWORD STRENGTH ----
        public bool ShowPasswordStrengthMeter => IsRegisterMode && PasswordStrengthLevel != PasswordStrengthLevel.Empty;

        /// <summary>
        /// One point each for length of 8 or more, length of 12 or more, an uppercase letter, a
        /// digit and a non-letter-or-digit: "ab1" scores 1 (Weak), "Ab1" scores 2 (Fair),
        /// "abcdefgh1234" scores 3 (Strong).
        /// </summary>
        public PasswordStrengthLevel PasswordStrengthLevel
        {
            get
            {
                if (string.IsNullOrEmpty(Password)) return PasswordStrengthLevel.Empty;
                var score = 0;
                if (Password.Length >= 8) score++;
                // A length of 12 or more earns a bonus. Score ranges 0 to
                // 5: "abcdefgh" scores 1 (Weak), "Abcdefg1" scores 3 (Strong), and all five
                // criteria give Excellent.
                if (Password.Length >= 12) score++;
                if (Password.Any(char.IsUpper)) score++;
                if (Password.Any(char.IsDigit)) score++;
                if (Password.Any(c => !char.IsLetterOrDigit(c))) score++;

                return score switch
                {
                    <= 1 => PasswordStrengthLevel.Weak,
                    2 => PasswordStrengthLevel.Fair,
                    <= 4 => PasswordStrengthLevel.Strong,
                    _ => PasswordStrengthLevel.Excellent
                };
            }
        }

        public string PasswordStrengthLabel => PasswordStrengthLevel switch
        {
            PasswordStrengthLevel.Weak => "Weak",
            PasswordStrengthLevel.Fair => "Fair",
            PasswordStrengthLevel.Strong => "Strong",
            PasswordStrengthLevel.Excellent => "Excellent",
            _ => ""
        };

        /// <summary>
        /// Weak through Excellent fill the bar in quarters; Empty falls to the discard arm and
        /// shows nothing, as it shows "" in the label.
        /// </summary>
        public double PasswordStrengthProgress => PasswordStrengthLevel switch
        {
            PasswordStrengthLevel.Weak => 0.25,
            PasswordStrengthLevel.Fair => 0.5,
            PasswordStrengthLevel.Strong => 0.75,
            PasswordStrengthLevel.Excellent => 1,
            _ => 0
        };

        /// <summary>
        /// Builds a fresh list on every read: countries with no online server are dropped, the
        /// first flag is set when a country has more than one server, and the second marks the
        /// country whose Auto entry is the current choice, meaning no pinned server and ExitCountry
        /// equal to it.
        /// </summary>
        public IReadOnlyList<ExitCountryGroup> ExitPickerGroups => AvailableExitCountries
            .Select(c => (Country: c, Servers: ExitServersIn(c).ToList()))
            .Where(g => g.Servers.Count > 0)
            .Select(g => new ExitCountryGroup(
                g.Country,
                g.Servers.Count > 1,
                SelectedExitServer is null && ExitCountry == g.Country,
                g.Servers))
            .ToList();

        /// <summary>
        /// With no pin, "Auto" and the country name; with a pin, the pinned server's city and the
        /// same country.
        /// </summary>
        public string ExitSelectionDisplay => SelectedExitServer is null
            ? $"Auto · {CountryName(ExitCountry)}"
            : $"{SelectedExitServer.City}, {CountryName(ExitCountry)}";

        private static string CountryName(string? code) => CountryCodeToNameConverter.DisplayName(code);

        /// <summary>
        /// Only online servers count, matched by exact Location and sorted by city; both the picker
        /// and ResolveExitPin read this.
        /// </summary>
        private IEnumerable<ServerInfo> ExitServersIn(string country) =>
            Servers.Where(s => s.Online && s.Location == country).OrderBy(s => s.City);

        public bool IsMultiHopConnected => IsConnected && MultiHopInfo is not null;

        /// <summary>
        /// Shows entry, relay and exit as country names joined by arrows; null while no chain is
        /// active.
        /// </summary>
        public string? MultiHopCircuitDisplay =>
            MultiHopInfo is null
                ? null
                : string.Join(" → ", new[] { MultiHopInfo.EntryCountry, MultiHopInfo.RelayCountry, MultiHopInfo.ExitCountry }.Select(CountryName));

        /// <summary>The effective exit: the picker's pin or, if none is pinned, an
        /// "Auto" exit in the preflight's exit country. Exists only while
        /// chaining is active.</summary>
        private ServerInfo? MultiHopExit
        {
            get
            {
                if (MultiHopInfo is not { } info) return null;
                // Without a pin, a new record is built on each read with the exit country in upper
                // case and info.PqEnabled; it is not part of Servers.
                return _multiHopExitPin ?? new ServerInfo(
                    "multihop-auto",
                    info.ExitCountry.ToUpperInvariant(),
                    "Auto",
                    0,
                    0,
                    info.PqEnabled,
                    false,
                    true);
            }
        }

        /// <summary>Name of the chain's exit: the pin's city or, without a pin, the
        /// preflight's exit country. Without chaining, the connected server's city.</summary>
        private string? LiveLocationName
        {
            get
            {
                // Without chaining, just the connected server's city, or null when none is
                // connected.
                if (MultiHopInfo is not { } info) return ConnectedServer?.City;
                return _multiHopExitPin?.City ?? CountryName(info.ExitCountry);
            }
        }

        private void ResolveExitPin(string? pinnedId = null)
        {
            // With no argument the current pin is re-resolved; it survives only while that server
            // is online in ExitCountry, otherwise SelectedExitServer becomes null and the choice
            // falls back to Auto.
            pinnedId ??= SelectedExitServer?.Id;
            SelectedExitServer = ExitServersIn(ExitCountry)
                .FirstOrDefault(s => s.Id == pinnedId);
            // ExitPickerGroups is computed, so the picker rebuilds only when this notification is
            // raised.
            OnPropertyChanged(nameof(ExitPickerGroups));
        }

        [RelayCommand]
        private void OpenExitPicker() => IsExitPickerOpen = true;

        [RelayCommand]
        private void CloseExitPicker() => IsExitPickerOpen = false;

        [RelayCommand]
        private void PickExitNode(ServerInfo? node)
        {
            if (node is null) return;
            // The country comes from the node, so ExitCountry and the pin always agree.
            ExitCountry = node.Location;
            SelectedExitServer = node;
            IsExitPickerOpen = false;
        }

        [RelayCommand]
        private void PickExitAuto(string? country)
        {
            // An empty country is ignored, so the picker never blanks ExitCountry.
            if (string.IsNullOrEmpty(country)) return;
            ExitCountry = country;
            SelectedExitServer = null;
            IsExitPickerOpen = false;
        }

        public bool ShowKillSwitchRecovery => KillSwitchActive && !IsConnected;

        /// <summary>
        /// Narrower than ShowKillSwitchRecovery, which holds in any state but connected; this holds
        /// only in the Disconnected status.
        /// </summary>
        public bool IsBlocked => KillSwitchActive && VpnStatus == VpnStatus.Disconnected;

        /// <summary>
        /// Raises the status, map, widget and kill-switch getters together; a new getter that reads
        /// IsBlocked needs a line here to refresh.
        /// </summary>
        private void NotifyBlockedState()
        {
            OnPropertyChanged(nameof(IsBlocked));
            OnPropertyChanged(nameof(ConnectionStatusTitle));
            OnPropertyChanged(nameof(ConnectionStatusDescription));
            OnPropertyChanged(nameof(ShieldBrush));
            OnPropertyChanged(nameof(StatusPillText));
            OnPropertyChanged(nameof(StatusPillBrush));
            OnPropertyChanged(nameof(StatusPillBgBrush));
            OnPropertyChanged(nameof(MapLocationLabel));
            OnPropertyChanged(nameof(MapLocationCode));
            OnPropertyChanged(nameof(IsMapVisible));
            OnPropertyChanged(nameof(PrimaryActionTitle));
            OnPropertyChanged(nameof(StatusBrush));
            OnPropertyChanged(nameof(WidgetIdleHint));
            OnPropertyChanged(nameof(WidgetIdleHintBrush));
            OnPropertyChanged(nameof(KillSwitchSubtitle));
            OnPropertyChanged(nameof(MapInfoTitle));
            OnPropertyChanged(nameof(MapInfoTitleBrush));
        }

        public bool CanChangeKillSwitch => VpnStatus == VpnStatus.Disconnected && !IsConnectionBusy;

        /// <summary>
        /// Changes are allowed only while disconnected and idle; when the switch is on, the
        /// blocking text shows only while IsBlocked holds.
        /// </summary>
        public string KillSwitchSubtitle => CanChangeKillSwitch
            ? KillSwitchEnabled
                ? IsBlocked
                    ? "On — blocking all traffic until you reconnect"
                    : "On — a dropped tunnel blocks traffic instead of leaking it"
                : "Off — if the tunnel drops, traffic leaves in the clear"
            : "Disconnect the VPN to change Kill Switch";

        // ---- SPLIT TUNNEL ADVANCED ----
        [RelayCommand]
        private void ToggleSplitTunnelAdvanced() => SplitTunnelAdvancedExpanded = !SplitTunnelAdvancedExpanded;

        /// <summary>
        /// The threshold of 5 matches the Take(5) in the refresh methods below.
        /// </summary>
        public bool HasMoreSplitTunnelApps => SplitTunnelAppsAvailable && SplitTunnelApps.Count > 5;
        public bool HasMoreSplitTunnelRoutes => SplitTunnelRoutes.Count > 5;

        public string SplitTunnelAppsToggleText => SplitTunnelAppsExpanded
            ? "Show fewer"
            : $"Show all {SplitTunnelApps.Count}";

        public string SplitTunnelRoutesToggleText => SplitTunnelRoutesExpanded
            ? "Show fewer"
            : $"Show all {SplitTunnelRoutes.Count}";

        [RelayCommand]
        private void ToggleSplitTunnelAppsList() => SplitTunnelAppsExpanded = !SplitTunnelAppsExpanded;

        [RelayCommand]
        private void ToggleSplitTunnelRoutesList() => SplitTunnelRoutesExpanded = !SplitTunnelRoutesExpanded;

        private void RefreshVisibleSplitTunnelApps()
        {
            // When apps are unavailable the visible list is emptied even if SplitTunnelApps still
            // holds entries.
            var visible = SplitTunnelAppsAvailable
                ? SplitTunnelAppsExpanded ? SplitTunnelApps : SplitTunnelApps.Take(5)
                : Enumerable.Empty<string>();
            // Clearing and re-adding keeps the same collection instance, so bound lists update in
            // place.
            VisibleSplitTunnelApps.Clear();
            foreach (var app in visible) VisibleSplitTunnelApps.Add(app);
            OnPropertyChanged(nameof(HasMoreSplitTunnelApps));
            OnPropertyChanged(nameof(SplitTunnelAppsToggleText));
        }

        private void RefreshVisibleSplitTunnelRoutes()
        {
            var visible = SplitTunnelRoutesExpanded ? SplitTunnelRoutes : SplitTunnelRoutes.Take(5);
            VisibleSplitTunnelRoutes.Clear();
            foreach (var route in visible) VisibleSplitTunnelRoutes.Add(route);
            OnPropertyChanged(nameof(HasMoreSplitTunnelRoutes));
            OnPropertyChanged(nameof(SplitTunnelRoutesToggleText));
        }

        /// <summary>
        /// A false value is ignored, so unchecking one option never changes the mode; only choosing
        /// the other one does. Each setter raises its sibling by hand since both read the same
        /// mode.
        /// </summary>
        public bool IsSplitModeExclude { get => SplitTunnelMode == "exclude"; set { if (value) SplitTunnelMode = "exclude"; OnPropertyChanged(nameof(IsSplitModeInclude)); } }
        public bool IsSplitModeInclude { get => SplitTunnelMode == "include"; set { if (value) SplitTunnelMode = "include"; OnPropertyChanged(nameof(IsSplitModeExclude)); } }

        /// <summary>
        /// Warns when the kill switch and split tunnel are both on and either per-app splitting is
        /// active or the mode is exclude.
        /// </summary>
        public bool ShowSplitTunnelKillSwitchWarning => SplitTunnelEnabled && KillSwitchEnabled &&
            ((SplitTunnelAppsEnabled && SplitTunnelAppsAvailable) || SplitTunnelMode == "exclude");

        public bool ShowSplitTunnelApps => SplitTunnelEnabled;
        public bool HasSplitTunnelApps => SplitTunnelAppsAvailable && SplitTunnelApps.Count > 0;
        public bool CanPickSplitTunnelApps => ShowSplitTunnelApps && SplitTunnelAppsEnabled && SplitTunnelAppsAvailable;

        public string SplitTunnelToggleCaption => SplitTunnelAppsAvailable
            ? "Loads the VeldaLia system driver so chosen apps can skip the tunnel"
            : "Sends the IP addresses and ranges you choose outside the tunnel";

        [RelayCommand]
        private void AddSplitTunnelApps()
        {
            // The main window is needed as dialog owner; without it nothing opens.
            var owner = Application.Current?.MainWindow;
            if (owner == null) return;
            var paths = AppPickerDialog.Ask(owner, SplitTunnelApps);
            // Picked paths already in the list, compared ignoring case, are skipped.
            foreach (var p in paths)
                if (!SplitTunnelApps.Contains(p, StringComparer.OrdinalIgnoreCase)) SplitTunnelApps.Add(p);
            PushSplitTunnelApps();
        }

        [RelayCommand]
        private void RemoveSplitTunnelApp(string path)
        {
            SplitTunnelApps.Remove(path);
            PushSplitTunnelApps();
        }

        /// <summary>The split-tunnel app list: saves it to the profile, sends it to the server
        /// and applies it in the service, without waiting for a reply.</summary>
        private void PushSplitTunnelApps()
        {
            // ToList takes a snapshot, so saving, the server update and the apply all get the same
            // list even if SplitTunnelApps changes before the async apply runs.
            var list = SplitTunnelApps.ToList();
            PersistSplitTunnelApps(list);
            UpdateSetting(new { splitTunnelApps = list });
            // Not awaited; ApplySplitTunnelAppsAsync catches every exception and stores its
            // message, so the discarded task can't fault unseen.
            _ = ApplySplitTunnelAppsAsync(list);
            OnPropertyChanged(nameof(IsSplitTunnelActive));
            OnPropertyChanged(nameof(CanPickSplitTunnelApps));
            OnPropertyChanged(nameof(HasSplitTunnelApps));
            RefreshVisibleSplitTunnelApps();
        }

        private async Task ApplySplitTunnelAppsAsync(List<string> apps)
        {
            // Sends the current SplitTunnelAppsEnabled along with the list; success clears any
            // earlier error text.
            try { await _tunnel.SetSplitTunnelAppsAsync(apps, SplitTunnelAppsEnabled); SplitTunnelAppsError = null; }
            catch (Exception ex) { SplitTunnelAppsError = ex.Message; }
        }
    }
}
