using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using VeldaLia.Models;
using System.IO;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    /// <summary>
    /// This returns the host part of "host:port" or "[v6addr]:port". A bare host without a colon
    /// comes back unchanged. The result is null only for empty or whitespace input.
    /// </summary>
    private static string? ExtractHost(string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) return null;
        if (endpoint.StartsWith('['))
        {
            // IPv6: [addr]:port
            int close = endpoint.IndexOf(']');
            // close > 1 requires at least one character between the brackets. "[]:51820" therefore
            // falls through to the colon split below.
            if (close > 1) return endpoint.Substring(1, close - 1);
        }
        // LastIndexOf is used so that only the final port separator splits the string. An
        // unbracketed IPv6 address would still lose its last group.
        int colon = endpoint.LastIndexOf(':');
        return colon > 0 ? endpoint.Substring(0, colon) : endpoint;
    }

    public bool PqWarningVisible => IsConnected && !PqEnabled;

    /// <summary>
    /// The clear, friendly protocol value shown to the user. The exact
    /// on-the-wire shape is deliberately not revealed: this says what the
    /// tunnel is and whether post-quantum is active, with none of the
    /// cipher / obfuscation internals.
    /// </summary>
    private string ComputeProtocolDisplay()
    {
        if (!MultiHopEnabled) return PqActive ? "WireGuard PQ" : "WireGuard";
        return PqActive ? "WG Multi-Hop PQ" : "WG Multi-Hop";
    }
    // ── Warrant canary (account) ────────────────────────────────
    /// <summary>Fetches the signed warrant canary, verifies it, and
    /// publishes the result to the account card.</summary>
    [RelayCommand]
    private async Task LoadWarrantCanaryAsync()
    {
        // A second click while a fetch is running is ignored, so two results can never race to set
        // the card.
        if (IsCanaryLoading) return;
        IsCanaryLoading = true;
        CanaryDetail = null;
        try
        {
            var canary = await _api.GetWarrantCanaryAsync();
            var result = Crypto.CanaryVerifier.Verify(canary);
            CanaryStatus = result.Status.ToString();
            CanaryLabel = result.Status switch
            {
                Crypto.CanaryVerifyStatus.Valid => "Verified",
                Crypto.CanaryVerifyStatus.Stale => "Stale",
                Crypto.CanaryVerifyStatus.InvalidSignature => "Invalid",
                Crypto.CanaryVerifyStatus.NotPublished => "Not published",
                _ => "Unavailable",
            };
            // Stale shows the canary's own next-update time so the user sees when renewal was due.
            // Other failures show the verifier's reason.
            CanaryDetail = result.Status switch
            {
                Crypto.CanaryVerifyStatus.Valid => null,
                Crypto.CanaryVerifyStatus.Stale => "Not renewed since " + canary.NextUpdate,
                _ => result.Reason,
            };
            // "Verified" claims the operator's signature checked against
            // the published fingerprint; only the Valid status says that.
            // Anything else keeps the card on its informational tier so a
            // stale or unsigned canary is never drawn as positive proof.
            CanaryVerified = result.Status == Crypto.CanaryVerifyStatus.Valid;
            CanaryHasResult = true;
        }
        catch (Exception ex)
        {
            // A 501 from the server means no canary is published, which is different from a
            // network or server failure. Both still mark the card as having a result, so it leaves
            // the loading state.
            var notPublished = ex is Services.ApiException apiEx
                && apiEx.StatusCode == System.Net.HttpStatusCode.NotImplemented;
            CanaryStatus = notPublished ? nameof(Crypto.CanaryVerifyStatus.NotPublished) : "Missing";
            CanaryLabel = notPublished ? "Not published" : "Unavailable";
            CanaryDetail = notPublished
                ? "The server is not serving a canary"
                : "Could not reach the canary endpoint";
            CanaryVerified = false;
            CanaryHasResult = true;
        }
        finally
        {
            IsCanaryLoading = false;
        }
    }
    // ── 2FA ──────────────────────────────────────────────────────
    // QR is generated on demand from the setup URI the server returned.
    // TotpSecret / TotpSetupUri are bound directly for the manual-entry fallback.
    public System.Windows.Media.Imaging.BitmapSource? TotpQrImage
    {
        get
        {
            // No setup URI means no setup is in progress, so no QR code is drawn.
            if (string.IsNullOrEmpty(TotpSetupUri)) return null;
            try
            {
                using var gen = new QRCoder.QRCodeGenerator();
                using var data = gen.CreateQrCode(TotpSetupUri, QRCoder.QRCodeGenerator.ECCLevel.M);
                using var code = new QRCoder.PngByteQRCode(data);
                var bytes = code.GetGraphic(pixelsPerModule: 10);
                using var ms = new MemoryStream(bytes);
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed when the getter returns.
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
                // Freezing makes the bitmap immutable and usable from any thread the binding
                // engine reads it on.
                img.Freeze();
                return img;
            }
            catch (Exception ex)
            {
                // The manual-entry fallback renders below regardless; a
                // generator hiccup must not fail silently without a trace.
                Services.Logger.Warn("QR render failed: " + ex.Message);
                return null;
            }
        }
    }

    [RelayCommand]
    private async Task SetupTOTPAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        Is2FALoading = true;
        TwoFAMessage = null;
        TotpSetupCode = "";
        try
        {
            var result = await _api.TotpSetupAsync();
            // A setup response that arrives after a session change must not show the new account a
            // secret for the old one.
            if (!OwnsAccountData(generation)) return;
            TotpSecret = result.Secret;
            TotpSetupUri = result.Uri;
            IsSettingUp2FA = true;
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation)) return;
            TwoFAMessage = ex.Message;
            TwoFAMessageIsError = true;
        }
        finally { if (OwnsAccountData(generation)) Is2FALoading = false; }
    }

    [RelayCommand]
    private async Task VerifyTOTPAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        // Only the length is checked here. The server decides whether the code is valid.
        if (TotpSetupCode.Length != 6) { TwoFAMessage = "Enter a 6-digit verification code"; TwoFAMessageIsError = true; return; }
        Is2FALoading = true;
        TwoFAMessage = null;
        try
        {
            await _api.TotpVerifyAsync(TotpSetupCode);
            if (!OwnsAccountData(generation)) return;
            Is2FAEnabled = true;
            IsSettingUp2FA = false;
            // The shared secret and URI are cleared once enabled, so the QR code stops rendering.
            TotpSecret = null;
            TotpSetupUri = null;
            TotpSetupCode = "";
            TwoFAMessage = "Two-factor authentication enabled for your whole Dravetra account";
            TwoFAMessageIsError = false;
            // Account 2FA is server-wide: the change also covers mail, so
            // the in-app mail session must learn about the new factor rather
            // than keep a stale "no 2FA" view of the shared account.
            LoadAccountAsync();
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation)) return;
            TwoFAMessage = ex.Message;
            TwoFAMessageIsError = true;
        }
        finally { if (OwnsAccountData(generation)) Is2FALoading = false; }
    }

    [RelayCommand]
    private void CancelTOTPSetup()
    {
        IsSettingUp2FA = false;
        TotpSecret = null;
        TotpSetupUri = null;
        TotpSetupCode = "";
        TwoFAMessage = null;
    }

    [RelayCommand]
    private void ShowDisable2FA()
    {
        IsDisabling2FA = true;
        TotpDisableCode = "";
        TwoFAMessage = null;
    }

    [RelayCommand]
    private void CancelDisable2FA()
    {
        IsDisabling2FA = false;
        TotpDisableCode = "";
        TwoFAMessage = null;
    }

    [RelayCommand]
    private async Task DisableTOTPAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        if (TotpDisableCode.Length != 6) { TwoFAMessage = "Enter a 6-digit verification code"; TwoFAMessageIsError = true; return; }
        Is2FALoading = true;
        TwoFAMessage = null;
        try
        {
            await _api.TotpDisableAsync(TotpDisableCode);
            if (!OwnsAccountData(generation)) return;
            Is2FAEnabled = false;
            IsDisabling2FA = false;
            TotpDisableCode = "";
            TwoFAMessage = "Two-factor authentication disabled across your whole account";
            TwoFAMessageIsError = false;
            // Same server-wide rule as enabling: refresh the shared account
            // state so mail does not keep believing the disabled factor exists.
            LoadAccountAsync();
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation)) return;
            TwoFAMessage = ex.Message;
            TwoFAMessageIsError = true;
        }
        finally { if (OwnsAccountData(generation)) Is2FALoading = false; }
    }

    /// <summary>Whether WebAuthn can run here, as reported by
    /// <see cref="Services.PasskeyService.IsAvailable"/>.</summary>
    public static bool CanEnrollPasskey => Services.PasskeyService.IsAvailable;

    /// <summary>Registers a passkey for the signed-in account.</summary>
    [RelayCommand]
    private async Task EnrollPasskeyAsync()
    {
        // Passkey enrollment captures no data generation, so a session change during the WebAuthn
        // prompt does not stop these updates.
        IsEnrollingPasskey = true;
        PasskeyMessage = null;
        try
        {
            var optionsJson = await _api.PasskeyRegisterBeginAsync();
            var responseJson = await Services.PasskeyService.MakeCredentialAsync(
                optionsJson, MainWindowHandle());
            // The machine name is sent as the credential's initial label. It can be changed later
            // through rename.
            await _api.PasskeyRegisterFinishAsync(responseJson, System.Environment.MachineName);
            PasskeyMessage = "Passkey added to your Dravetra account";
            PasskeyMessageIsError = false;
            IsPasskeysExpanded = true;
            await LoadPasskeysAsync();
            LoadAccountAsync();   // has2fa is server-wide — keep both pages in step
        }
        catch (Services.PasskeyException px) when (px.Cancelled)
        {
            // user closed the prompt — not an error
        }
        catch (Exception ex)
        {
            PasskeyMessage = ex.Message;
            PasskeyMessageIsError = true;
        }
        finally
        {
            IsEnrollingPasskey = false;
        }
    }

    public bool HasNoPasskeys => Passkeys.Count == 0 && !IsLoadingPasskeys;
    /// <summary>
    /// Once a passkey exists, the 2FA card is about the authenticator app alone, because the
    /// passkey already counts as account 2FA.
    /// </summary>
    public string TwoFactorTitle => Passkeys.Count > 0 ? "Authenticator app" : "Dravetra 2FA";
    public string TwoFactorSubtitle
    {
        get
        {
            if (Passkeys.Count > 0) return "Your passkey already protects your whole Dravetra account";
            return Is2FAEnabled
                ? "Required across your whole Dravetra account"
                : "Protects your whole Dravetra account, including email";
        }
    }

    [RelayCommand]
    private async Task TogglePasskeysAsync()
    {
        IsPasskeysExpanded = !IsPasskeysExpanded;
        PasskeyMessage = null;
        if (IsPasskeysExpanded) await LoadPasskeysAsync();
    }

    private async Task LoadPasskeysAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        IsLoadingPasskeys = true;
        try
        {
            var result = await _api.PasskeyListAsync();
            if (!OwnsAccountData(generation)) return;
            Passkeys.Clear();
            foreach (var p in result.Credentials) Passkeys.Add(new PasskeyRow(p));
            PasskeyLimit = result.Limit;
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation)) return;
            PasskeyMessage = ex.Message;
            PasskeyMessageIsError = true;
        }
        finally
        {
            if (OwnsAccountData(generation))
            {
                IsLoadingPasskeys = false;
                // HasNoPasskeys depends on both the count and the loading flag, so it is raised
                // here after the flag flips.
                OnPropertyChanged(nameof(HasNoPasskeys));
            }
        }
    }

    [RelayCommand]
    private void AskRemovePasskey(PasskeyRow row)
    {
        CollapsePasskeyRows();
        // Other open rows are collapsed first even if row is null, so a null row still leaves
        // every panel closed.
        if (row != null) row.IsPendingRemoval = true;
    }

    [RelayCommand]
    private void CancelRemovePasskey(PasskeyRow row)
    {
        if (row != null) row.IsPendingRemoval = false;
    }

    /// <summary>Only one inline action row may be open at a time — opening a
    /// confirm panel for one passkey collapses any other open panel first, so
    /// an unrelated still-open confirmation from a different passkey can
    /// never receive the action intended for this one.</summary>
    private void CollapsePasskeyRows()
    {
        foreach (var p in Passkeys)
        {
            p.IsPendingRemoval = false;
            p.IsPendingRename = false;
        }
    }

    [RelayCommand]
    private void AskRenamePasskey(PasskeyRow row)
    {
        CollapsePasskeyRows();
        if (row == null) return;
        row.DraftName = row.Info.Name;
        row.IsPendingRename = true;
    }

    [RelayCommand]
    private void CancelRenamePasskey(PasskeyRow row)
    {
        if (row == null) return;
        row.IsPendingRename = false;
        row.DraftName = row.Info.Name;
    }

    [RelayCommand]
    private async Task SaveRenamePasskeyAsync(PasskeyRow row)
    {
        if (row == null) return;
        // The draft is captured before the panel closes, so the name sent is the one the user
        // confirmed.
        var name = row.DraftName;
        row.IsPendingRename = false;
        PasskeyMessage = null;
        try
        {
            await _api.PasskeyRenameAsync(row.Info.Id, name);
            PasskeyMessage = "Passkey renamed";
            PasskeyMessageIsError = false;
            // Re-list rather than patching the row in place: the server
            // trims and re-validates the name, so the list is the only
            // authoritative place to read it back.
            await LoadPasskeysAsync();
        }
        catch (Exception ex)
        {
            row.DraftName = row.Info.Name;
            PasskeyMessage = ex.Message;
            PasskeyMessageIsError = true;
        }
    }

    [RelayCommand]
    private async Task RemovePasskeyAsync(PasskeyRow row)
    {
        if (row == null) return;
        row.IsPendingRemoval = false;
        PasskeyMessage = null;
        try
        {
            await _api.PasskeyRemoveAsync(row.Info.Id);
            // The row is removed locally only after the server accepts the removal. If the call
            // fails, the list stays unchanged.
            Passkeys.Remove(row);
            OnPropertyChanged(nameof(HasNoPasskeys));
            PasskeyMessage = "Passkey removed from your Dravetra account";
            PasskeyMessageIsError = false;
            // Account 2FA row mirrors passkey presence (hasTotp || hasPasskey).
            LoadAccountAsync();
        }
        catch (Exception ex)
        {
            PasskeyMessage = ex.Message;
            PasskeyMessageIsError = true;
        }
    }

    /// <summary>
    /// With no phrase this yields an empty list. Numbering is one-based, for example "1. word".
    /// </summary>
    public IReadOnlyList<string> RecoveryPhraseNumbered =>
        (RecoveryPhrase ?? Array.Empty<string>())
        .Select((w, i) => $"{i + 1}. {w}").ToList();

    // Inline settings card swap. Controlled by phrase state, not a Window.
    public bool IsRecoveryDialogOpen => IsRecoveryExpanded || RecoveryPhrase != null;
    /// <summary>
    /// The password prompt shows until a phrase exists. After that the same card shows the phrase
    /// or the verify step.
    /// </summary>
    public bool IsRecoveryPasswordStep => RecoveryPhrase == null;

    public string RecoveryVerifyLabel1 => $"Word {RecoveryVerifyIndex1 + 1}:";
    public string RecoveryVerifyLabel2 => $"Word {RecoveryVerifyIndex2 + 1}:";
    public string RecoveryVerifyLabel3 => $"Word {RecoveryVerifyIndex3 + 1}:";

    [RelayCommand]
    private void ToggleRecovery()
    {
        IsRecoveryExpanded = !IsRecoveryExpanded;
        TwoFAMessage = null;
    }

    /// <summary>
    /// Account work captures _dataGeneration before awaiting and checks it again afterwards. If the
    /// generation moved on, or the view model was disposed, the result belongs to an earlier
    /// session and must not touch the screen. This is why the early returns skip their UI updates
    /// and why the finally blocks only clear loading flags they still own.
    /// </summary>
    private bool OwnsAccountData(int generation) =>
        !_disposed && generation == Volatile.Read(ref _dataGeneration);

    /// <summary>Clears disposable inline inputs when the saved session changes.</summary>
    private void ResetAccountDrafts()
    {
        // Recovery material belongs to the account data generation, not to
        // the shared view. Clear it with all other account drafts otherwise a
        // second account opening this screen could receive the previous
        // account's mnemonic and pending key bundle.
        DismissRecoveryPhrase();
        // The drafts reset below do not check the generation: this runs because the session
        // changed, and every inline input is dropped whatever its state.
        RecoveryPassword = string.Empty;
        IsRecoveryExpanded = false;
        IsGeneratingRecovery = false;
        RecoveryVerifyInput2 = RecoveryVerifyInput3 = string.Empty;
        RecoveryVerifyInput1 = string.Empty;
        TotpSetupUri = null;
        TotpSecret = null;
        TotpSetupCode = TotpDisableCode = TotpCode = string.Empty;
        IsDisabling2FA = IsSettingUp2FA = Is2FALoading = false;
        TwoFAMessage = null;
        _pendingTempToken = null;
        ResetLostFactorRecovery();
        HasPasskey = Needs2FA = false;
        // HasTotp resets to true, not false. This is the assumed state until account data for the
        // new session loads.
        HasTotp = true;
        ConfirmPassword = Password = string.Empty;
        Passkeys.Clear();
        IsPasskeysExpanded = IsLoadingPasskeys = false;
        PasskeyMessage = null;
    }

    /// <summary>Generates a recovery phrase from the user's mail password.</summary>
    [RelayCommand]
    private async Task SetupRecoveryPhraseAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        if (string.IsNullOrWhiteSpace(RecoveryPassword))
        {
            TwoFAMessage = "Enter your password to generate the phrase";
            TwoFAMessageIsError = true;
            return;
        }

        IsGeneratingRecovery = true;
        TwoFAMessage = null;
        try
        {
            var email = _tokens.SignedInEmail();
            var password = RecoveryPassword;

            // Existing users have an encryption identity but no recovery row.
            // Add only the recovery envelope by wrapping that same identity
            // with the phrase-derived recovery key. Replacing the whole bundle
            // here would make previously encrypted mail unreadable.
            var sealedKeys = await LoadSealedMailKeysAsync();
            if (!OwnsAccountData(generation)) return;
            IReadOnlyList<string> mnemonic;
            // Whether keys were fetched decides which path confirmation later takes. The rotation
            // path and the generate path each store their result in a separate pending field.
            if (sealedKeys != null)
            {
                // Key derivation runs on the thread pool to keep the UI responsive. Its result is
                // discarded if the session changed while it ran.
                var rotation = await Task.Run(() =>
                    Crypto.MailKeys.RegenerateRecovery(email, password, sealedKeys));
                if (!OwnsAccountData(generation)) return;
                _pendingRecoveryRotation = rotation;
                mnemonic = rotation.Mnemonic;
            }
            else
            {
                var generated = await Task.Run(() => Crypto.MailKeys.Generate(email, password));
                if (!OwnsAccountData(generation)) return;
                _pendingRecoveryKeys = generated;
                mnemonic = generated.Mnemonic;
            }
            // The generation is recorded next to the pending keys so that confirmation can refuse
            // keys that were made for an earlier session.
            _pendingRecoveryGeneration = generation;
            RecoveryPhrase = mnemonic;

            // The typed password is cleared as soon as the phrase exists, so it does not stay
            // bound to the input.
            RecoveryPassword = "";
            IsRecoveryExpanded = false;
            RecoveryVerifyStep = false;
            RecoveryVerifyError = null;
            RecoveryVerifyInput1 = "";
            RecoveryVerifyInput2 = "";
            RecoveryVerifyInput3 = "";
            // This picks three distinct word positions in ascending order. For example, with 12
            // words a shuffle could give 7, 2, 10, which is then sorted to 2, 7, 10 and shown as
            // Words 3, 8 and 11. This assumes RecoveryPhraseWords is at least 3 and no larger than
            // the mnemonic length.
            var rng = new Random();
            var indices = Enumerable.Range(0, RecoveryPhraseWords)
                .OrderBy(_ => rng.Next())
                .Take(3)
                .OrderBy(i => i)
                .ToList();
            RecoveryVerifyIndex1 = indices[0];
            RecoveryVerifyIndex2 = indices[1];
            RecoveryVerifyIndex3 = indices[2];
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation)) return;
            TwoFAMessage = ex.Message;
            TwoFAMessageIsError = true;
        }
        finally
        {
            if (OwnsAccountData(generation)) IsGeneratingRecovery = false;
        }
    }

    [RelayCommand]
    private void CopyRecoveryPhrase()
    {
        if (RecoveryPhrase == null) return;
        // Clipboard access can throw when another process holds the clipboard. The copy is then
        // skipped without an error.
        try { Clipboard.SetText(string.Join(" ", RecoveryPhrase)); }
        catch { }
    }

    [RelayCommand]
    private void ShowRecoveryVerify()
    {
        RecoveryVerifyStep = true;
    }

    [RelayCommand]
    private void BackToRecoveryDisplay()
    {
        RecoveryVerifyStep = false;
        RecoveryVerifyError = null;
    }

    [RelayCommand]
    private async Task ConfirmRecoveryVerifyAsync()
    {
        var generation = Volatile.Read(ref _dataGeneration);
        // The pending keys were generated under one data generation. If the session has changed
        // since then, they must never be uploaded for the current account, so the phrase and keys
        // are discarded rather than confirmed.
        if (_pendingRecoveryGeneration != generation)
        {
            DismissRecoveryPhrase();
            return;
        }
        var phrase = RecoveryPhrase;
        var keys = _pendingRecoveryKeys;
        var rotation = _pendingRecoveryRotation;
        // Exactly one of the two pending shapes is set by setup. A rotation wraps the existing
        // identity. Fresh keys are a full bundle for an account that has no sealed keys yet. If
        // neither is pending there is nothing to confirm.
        if (phrase == null || (keys == null && rotation == null)) return;

        // The three checks are trimmed and case-insensitive, so " Apple" matches "apple". The
        // indices were drawn from the phrase that is on show, so each one is in range of it.
        bool ok =
            RecoveryVerifyInput1.Trim().Equals(phrase[RecoveryVerifyIndex1], StringComparison.OrdinalIgnoreCase) &&
            RecoveryVerifyInput2.Trim().Equals(phrase[RecoveryVerifyIndex2], StringComparison.OrdinalIgnoreCase) &&
            RecoveryVerifyInput3.Trim().Equals(phrase[RecoveryVerifyIndex3], StringComparison.OrdinalIgnoreCase);

        if (!ok)
        {
            RecoveryVerifyError = "One or more words are incorrect. Please try again.";
            return;
        }

        IsGeneratingRecovery = true;
        try
        {
            // A rotation sends only the recovery envelope, and the server keeps the existing
            // identity keys. A full bundle is sent only when the account had no sealed keys.
            if (rotation != null)
            {
                await _api.RegenerateRecoveryAsync(new RecoveryBundle(
                    rotation.RecoveryDhPriv, rotation.RecoveryMlkemPriv, rotation.RecoverySentKey));
            }
            else
            {
                // The bundle's JSON leaves the phrase out.
                await _api.InitializeMailKeysAsync(keys!);
            }
            // The phrase and pending keys are cleared only after the upload succeeds. If it fails,
            // the user can retry the confirmation without generating a new phrase.
            if (!OwnsAccountData(generation)) return;

            HasRecovery = true;
            _pendingRecoveryKeys = null;
            _pendingRecoveryRotation = null;
            _pendingRecoveryGeneration = null;
            RecoveryPhrase = null;
            RecoveryVerifyStep = false;
            RecoveryVerifyError = null;
            // The server-side has_recovery flag changed; refresh the account
            // state so the settings row reflects recovery as configured.
            LoadAccountAsync();
        }
        catch (Exception ex)
        {
            if (!OwnsAccountData(generation)) return;
            RecoveryVerifyError = ex.Message;
        }
        finally
        {
            if (OwnsAccountData(generation)) IsGeneratingRecovery = false;
        }
    }

    [RelayCommand]
    private void DismissRecoveryPhrase()
    {
        IsRecoveryExpanded = false;
        RecoveryPassword = "";
        _pendingRecoveryGeneration = null;
        _pendingRecoveryKeys = null;
        _pendingRecoveryRotation = null;
        RecoveryPhrase = null;
        RecoveryVerifyStep = false;
        RecoveryVerifyError = null;
    }

    [RelayCommand]
    private void ClearError() => Error = null;

    [RelayCommand]
    private void ClearAuthError() => AuthError = null;

    // Quit the app and release its single-instance lock so the next launch
    // starts cleanly (and never hits the duplicate-launch signal handshake).
    [RelayCommand]
    private Task QuitAsync() => Application.Current is App app ? app.QuitAsync() : Task.CompletedTask;

    /// <summary>
    /// This is a counter, not a flag, so overlapping exits nest. The busy state ends only when the
    /// last EndSessionExit brings the depth back to zero.
    /// </summary>
    internal void BeginSessionExit() =>
        IsEndingSession = Interlocked.Increment(ref _sessionExitDepth) > 0;

    internal void EndSessionExit() =>
        IsEndingSession = Interlocked.Decrement(ref _sessionExitDepth) > 0;

    public bool IsConnectionBusy =>
        IsTransitioning || IsCancelling || IsRecovering || IsEndingSession;

    /// <summary>True when the map pin/status pulse should confirm tunnel work.
    /// Server refresh, 2FA, and account actions stay off the geographic map.</summary>
    public bool IsMapConnectionActive => !IsDisconnected || IsRecovering;

    private void NotifyTrafficHeld()
    {
        NotifyConnectionPresentation();
        foreach (var name in new[] { nameof(StatusPillText), nameof(StatusPillBrush), nameof(StatusPillBgBrush), nameof(StatusBrush), nameof(StatusIconBrush) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Error and latency are hidden while traffic is held, so a held tunnel is not shown as failed.
    /// </summary>
    public bool IsTrafficHeld => IsConnected && (IsNetworkUnavailable || IsStealthHolding);
    public string? VisibleError => IsTrafficHeld ? null : Error;
    public string? VisibleLatency => IsTrafficHeld ? null : Latency;
    public bool ShowReconnectBanner => NeedsReconnect && !IsTrafficHeld;

    public string? MapCountryCode
    {
        get
        {
            // While a connect, switch or cancel is in flight, the pin shows the target server
            // rather than the server last connected.
            if (_switchInFlight || IsConnecting || (IsCancelling && !IsDisconnected))
                return (_connectingServer ?? SelectedServer)?.Location;
            if (!IsMapConnectionActive)
                return null;
            // This prefers the multi-hop exit, then the live server, then the last mapped server,
            // so the pin keeps a location during recovery.
            return (MultiHopExit ?? ConnectedServer ?? _lastMapServer ?? SelectedServer)?.Location;
        }
    }

    public string MapLocationLabel =>
        IsDisconnecting || (IsCancelling && !IsDisconnected) ? "Disconnecting from" :
        IsBlocked && !IsRecovering ? "Last VPN location" :
        IsConnecting || IsRecovering ? "Connecting to" :
        !IsConnected ? "Your location" :
        "VPN location";

    public string? MapLocationCode =>
        IsBlocked && !IsRecovering
            ? (MultiHopExit ?? ConnectedServer)?.Location
        : IsMapConnectionActive
            ? MapCountryCode
            : (PublicIp != null ? PublicIpCountry : null);

    public string? MapCity => IsConnected
        ? (MultiHopInfo != null ? _multiHopExitPin?.City : ConnectedServer?.City)
        : null;

    public string? MapEncryptionStatus => IsConnected ? (
        PqStatus == PqState.Active ? "Post-quantum encryption active" :
        PqStatus == PqState.Handshaking ? "Post-quantum encryption pending" :
        "Classical encryption active") : null;

    /// <summary>
    /// Without a tunnel location, the map appears only after the public IP's origin is confirmed.
    /// </summary>
    public bool IsMapVisible => MapLocationCode != null ||
        (_originConfirmed && PublicIpCountry != null);

    /// <summary>The picker is showing a location other than the one that
    /// is currently connected.</summary>
    public bool HasPendingLocation => IsConnected && SelectedServer != null &&
        ConnectedServer?.Id != SelectedServer.Id;

    /// <summary>Central label for the compact VPN command island.</summary>
    public string PrimaryActionTitle
    {
        get
        {
            // Order matters: each transition outranks the steady states below it. For example,
            // connecting shows "Cancel connection" even when another location is picked.
            if (IsDisconnecting || IsCancelling) return "Disconnecting…";
            if (IsConnecting || IsRecovering) return "Cancel connection";
            if (HasPendingLocation) return "Switch location";
            if (IsBlocked) return "Reconnect";
            if (IsConnected) return "Disconnect";
            if (IsLoadingServers) return "Loading locations…";
            if (ServersError != null && Servers.Count == 0) return "Reload locations";
            if (Error != null) return "Try again";
            if (SelectedServer != null && !IsAutoSelectedServer) return "Connect";
            return "Quick connect";
        }
    }

    /// <summary>
    /// While servers are loading, the action is still usable if there is a tunnel to cancel or
    /// disconnect.
    /// </summary>
    public bool CanUsePrimaryAction =>
        !IsDisconnecting && !IsCancelling &&
        (!IsLoadingServers || IsConnected || IsConnecting || IsRecovering);

    /// <summary>Short explicit state label shown above the central action.</summary>
    public string ConnectionStatusTitle
    {
        get
        {
            if (IsCancelling || IsDisconnecting) return "Disconnecting";
            if (IsRecovering || (IsReestablishing && IsConnecting)) return "Reconnecting";
            if (IsConnecting) return _switchInFlight ? "Switching location" : "Connecting";
            if (IsBlocked) return "Internet blocked";
            if (IsTrafficHeld) return "No internet";
            if (IsConnected) return "You're connected";
            return Error == null ? "Not connected" : "Couldn't connect";
        }
    }
}
