using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using VeldaLia.Models;
using VeldaLia.Services;
using VeldaLia.Views;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{

    /// <summary>
    /// Both flags feed the same traffic-held state, so either change re-raises it.
    /// </summary>
    private void OnIsNetworkUnavailableChanged(bool value) => NotifyTrafficHeld();
    private void OnIsStealthHoldingChanged(bool value) => NotifyTrafficHeld();

    /// <summary>
    /// RootView and the other titles come from ActiveView, so they are raised before the sidebar
    /// copies RootView. On narrow layouts the sidebar collapses so the panel has room.
    /// </summary>
    private void OnActiveViewChanged(string value)
    {
        OnPropertyChanged(nameof(OverlayTitle));
        OnPropertyChanged(nameof(RootView));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(BackLabel));
        OnPropertyChanged(nameof(PageTitle));
        SidebarView = RootView;
        if (!IsWideLayout)
        {
            IsSidebarCollapsed = true;
        }
        IsPanelOpen = true;
        if (value == "Settings")
        {
            // Fire-and-forget: opening Settings does not wait for the upsell.
            _ = OfferSettingsUpsellAsync();
        }
    }

    private void OnIsRecoverModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowRecover));
        OnPropertyChanged(nameof(ShowLogin));
    }

    private void OnRecoverStepChanged(int value)
    {
        OnPropertyChanged(nameof(RecoverStepIsEmail));
        OnPropertyChanged(nameof(RecoverStepIsPhrase));
        OnPropertyChanged(nameof(RecoverStepIsPassword));
        OnPropertyChanged(nameof(RecoverStepIsDone));
        OnPropertyChanged(nameof(RecoverStepIsActive));
    }

    private void OnRecoverUsernameChanged(string value)
    {
        // The name is lowercased and reduced to the allowed characters. Setting RecoverUsername
        // runs this handler again with the cleaned text, which is already clean, so the second
        // pass changes nothing and cannot loop.
        var cleaned = new string(value.ToLowerInvariant().Where(UsernameAllowed.Contains).ToArray());
        if (cleaned != value) { RecoverUsername = cleaned; }
        OnPropertyChanged(nameof(CanStartRecovery));
        OnPropertyChanged(nameof(RecoverFullEmail));
    }

    private void OnRecoverNewPasswordChanged(string value)
    {
        OnPropertyChanged(nameof(CanCompleteRecovery));
        OnPropertyChanged(nameof(RecoverConfirmPasswordError));
    }

    private void OnRecoverConfirmPasswordChanged(string value)
    {
        OnPropertyChanged(nameof(CanCompleteRecovery));
        OnPropertyChanged(nameof(RecoverConfirmPasswordError));
    }

    private void OnRecoverNoticeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowRecoveryWordCount));
    }

    private void OnIsRecoverBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartRecovery));
        OnPropertyChanged(nameof(CanCompleteRecovery));
    }

    private void OnIsYearlyBillingChanged(bool value)
    {
        // The plan id depends on both the billing period and the plan type, so both handlers raise
        // it.
        OnPropertyChanged(nameof(SelectedPlanId));
        OnPropertyChanged(nameof(VpnPriceText));
        OnPropertyChanged(nameof(ProPriceText));
        OnPropertyChanged(nameof(IsMonthlyBilling));
    }

    private void OnSelectedPlanTypeChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedPlanId));
        OnPropertyChanged(nameof(IsVpnSelected));
        OnPropertyChanged(nameof(IsProSelected));
    }

    private void OnConnectedServerChanged(ServerInfo? value)
    {
        // Every change of connected server, including to null, bumps this counter, so work that
        // captured the earlier value can tell the connection has moved on.
        Interlocked.Increment(ref _connectionGeneration);
        if (value != null)
        {
            // Only a real server replaces this, so after a disconnect sets null it still holds the
            // last server that was connected.
            _lastMapServer = value;
        }
        _savedConnectedServerId = value?.Id;
        try
        {
            // The id is written to the registry as an empty string when there is no server.
            // Registry failures are swallowed, so the in-memory state and notifications below
            // always run.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
            key?.SetValue("ConnectedServerId", value?.Id ?? "", Microsoft.Win32.RegistryValueKind.String);
        }
        catch { }
        NotifyActiveServer();
        NotifyConnectionPresentation();
    }

    private void OnIsFreeTierChanged(bool value)
    {
        OnPropertyChanged(nameof(PlanDisplayName));
        OnPropertyChanged(nameof(SelectedLocationSubtitle));

        // Leaving the free tier only clears the locked list. Entering it turns off multi-hop and
        // drops any paid-only selection, because those cannot be used on free.
        if (!value)
        {
            LockedLocations.Clear();
            return;
        }

        MultiHopEnabled = false;
        DropPaidSelection();
    }

    private void OnServerP2POnlyChanged(bool value)
    {
        PersistSetting("ServerP2POnly", value);
    }

    [RelayCommand]
    private async Task UnlockWithBiometricAsync()
    {
        ErrorMessage = "";
        SignInStatusMessage = "";
        var (available, reason) = await BiometricGate.CheckAvailabilityAsync();
        if (!available)
        {
            BiometricGate.Clear(Username);
            SignInStatusMessage = string.IsNullOrWhiteSpace(reason)
                ? "Please sign in with your password."
                : reason;
            OnPropertyChanged(nameof(SignInStatusGlyph));
            ShowBiometricSetupHint = false;
            return;
        }

        // If there is nothing stored to unlock, or no account to unlock it for, this goes straight
        // to the password fallback and does not show the system prompt.
        if (!BiometricGate.HasStoredCredentials || SignInAccounts.Count == 0)
        {
            // Clears the first account's stored data, or passes null when there are no accounts.
            BiometricGate.Clear(SignInAccounts.Count > 0 ? SignInAccounts[0].Username : null);
            SignInStatusMessage = "";
            NeedsBiometricFallback = true;
            ShowBiometricSetupHint = false;
            OnPropertyChanged(nameof(SignInStatusGlyph));
            return;
        }

        // Only the first saved account is unlocked this way.
        var account = SignInAccounts[0];
        string? password;
        try
        {
            password = await BiometricGate.RetrieveProtectedPasswordAsync(
                account.Username,
                "Unlock your VeldaLia session");
        }
        catch (Exception)
        {
            // A failed prompt and an empty password are handled the same way. The stored secret is
            // cleared, so the next attempt does not reuse it and the user falls back to the
            // password.
            BiometricGate.Clear(account.Username);
            SignInStatusMessage = "";
            NeedsBiometricFallback = true;
            OnPropertyChanged(nameof(SignInStatusGlyph));
            return;
        }
        if (string.IsNullOrWhiteSpace(password))
        {
            BiometricGate.Clear(account.Username);
            SignInStatusMessage = "";
            NeedsBiometricFallback = true;
            OnPropertyChanged(nameof(SignInStatusGlyph));
            return;
        }

        IsLoading = true;
        SignInStatusMessage = "Signing in…";
        OnPropertyChanged(nameof(SignInStatusGlyph));
        // A silent login is used here, so a rejected password shows only the fallback and no error
        // text.
        var ok = await LoginAsync(account.Username, password, biometricEnroll: false, silent: true);
        IsLoading = false;
        if (!ok)
        {
            SignInStatusMessage = "";
            NeedsBiometricFallback = true;
            OnPropertyChanged(nameof(SignInStatusGlyph));
            return;
        }

        OpenMainWindow();
    }

    [RelayCommand]
    private void SignInWithPassword()
    {
        NeedsBiometricFallback = false;
        ErrorMessage = "";
        SignInStatusMessage = "";
        OnPropertyChanged(nameof(SignInStatusGlyph));
        // Choosing the password route wipes the stored biometric credentials for the first
        // account. Biometrics must then be set up again.
        BiometricGate.Clear(SignInAccounts.Count > 0 ? SignInAccounts[0].Username : null);
    }

    [RelayCommand]
    private async Task SignInWithBiometricAsync()
    {
        NeedsBiometricFallback = false;
        ErrorMessage = "";
        await UnlockWithBiometricAsync();
    }

    [RelayCommand]
    private void MarkWelcomeSeen()
    {
        IsWelcomeVisible = false;
        BeginStartupNotifications();
    }

    [RelayCommand]
    private async Task SignInWithPasskeyAsync()
    {
        ErrorMessage = "";
        if (_api.IsBlank)
        {
            ErrorMessage = ApiUnreachableMessage;
            return;
        }

        IsLoading = true;
        SignInStatusMessage = "Confirm on this device…";
        OnPropertyChanged(nameof(SignInStatusGlyph));
        try
        {
            // The suggested name may be empty. The server's reply decides the account, and that
            // username is normalised again below.
            var suggested = NormalizeUsernameInput(Username);
            var r = await _api.PasskeyAssertAsync(suggested);
            // Success needs the call to succeed, data to be present and a status of "ok" in any
            // case.
            if (!r.Ok || r.Data == null || !string.Equals(r.Data.Status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = string.IsNullOrWhiteSpace(r.ErrorMessage)
                    ? "Passkey sign-in failed. If you have not added one yet, sign in with your password and set one from Settings."
                    : r.ErrorMessage;
                SignInStatusMessage = "";
                OnPropertyChanged(nameof(SignInStatusGlyph));
                return;
            }

            var username = NormalizeUsernameInput(r.Data.Username);
            var password = r.Data.Password ?? "";
            // Both a username and a password are needed for the normal login that follows.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                ErrorMessage = "Something went wrong. Try again.";
                SignInStatusMessage = "";
                OnPropertyChanged(nameof(SignInStatusGlyph));
                return;
            }

            var ok = await LoginAsync(username, password, biometricEnroll: false, silent: false);
            if (ok)
            {
                OpenMainWindow();
            }
            else
            {
                SignInStatusMessage = "";
                OnPropertyChanged(nameof(SignInStatusGlyph));
            }
        }
        catch
        {
            ErrorMessage = "Something went wrong. Try again.";
            SignInStatusMessage = "";
            OnPropertyChanged(nameof(SignInStatusGlyph));
        }
        finally
        {
            // This runs on every path, including the early returns, so the spinner always stops.
            IsLoading = false;
        }
    }

#region Settings Commands

    [RelayCommand]
    private void OpenExitPicker()
    {
        // On wide layouts the picker is not toggled by opening. Closing always toggles it.
        if (!IsWideLayout)
        {
            ToggleExitPicker();
        }
    }

    [RelayCommand]
    private void CloseExitPicker() => ToggleExitPicker();

    [RelayCommand]
    private void PickExitNode(ServerInfo? s)
    {
        if (s == null) return;
        // Picking a node turns off auto mode before the id is saved, so the saved setting names
        // this node.
        SelectedExitNodeAuto = false;
        SelectedExitNodeId = s.Id;
        SaveSetting();
        RefreshExitNodes();
    }

    [RelayCommand]
    private void PickExitAuto(string? mode)
    {
        SelectedExitNodeAuto = true;
        SaveSetting();
        // Auto mode clears the connected exit id and leaves the stored SelectedExitNodeId as it
        // was.
        ConnectedExitNodeId = "";
        RefreshExitNodes();
    }

    [RelayCommand]
    private void ToggleSplitTunnelAdvanced()
    {
        SplitTunnelAdvancedOpen = !SplitTunnelAdvancedOpen;
    }

    [RelayCommand]
    private void ToggleSplitTunnelAppsList()
    {
        SplitTunnelAppsOpen = !SplitTunnelAppsOpen;
    }

    [RelayCommand]
    private void ToggleSplitTunnelRoutesList()
    {
        SplitTunnelRoutesOpen = !SplitTunnelRoutesOpen;
    }

    [RelayCommand]
    private void AddSplitTunnelApps()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Apps that skip the tunnel",
            Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;
        foreach (var path in dialog.FileNames)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            // Paths are compared as exact strings, so the same file picked twice is stored once.
            if (!SplitTunnelExcludedApps.Contains(path)) SplitTunnelExcludedApps.Add(path);
        }
        SaveSetting();
    }

    [RelayCommand]
    private void RemoveSplitTunnelApp(string? path)
    {
        // Settings are saved even when nothing was removed.
        if (!string.IsNullOrEmpty(path)) SplitTunnelExcludedApps.Remove(path);
        SaveSetting();
    }

    [RelayCommand]
    private void AddTrustedSSID()
    {
        // The SSID is trimmed before the duplicate check, so " Home " and "Home" count as one.
        var ssid = (AutomationTrustedSSIDDraft ?? "").Trim();
        if (string.IsNullOrWhiteSpace(ssid)) return;
        if (AutomationTrustedSSIDs.Contains(ssid)) return;
        AutomationTrustedSSIDs.Add(ssid);
        AutomationTrustedSSIDDraft = "";
        SaveSetting();
        OnPropertyChanged(nameof(AutomationModeSummaryText));
    }

    [RelayCommand]
    private void RemoveTrustedSSID(string? ssid)
    {
        if (!string.IsNullOrEmpty(ssid)) AutomationTrustedSSIDs.Remove(ssid);
        SaveSetting();
        OnPropertyChanged(nameof(AutomationModeSummaryText));
    }

    [RelayCommand]
    private void AddCurrentSSIDToTrusted()
    {
        // The current SSID is not trimmed, unlike the typed draft.
        var ssid = CurrentWifiSsid;
        if (string.IsNullOrWhiteSpace(ssid)) return;
        if (AutomationTrustedSSIDs.Contains(ssid)) return;
        AutomationTrustedSSIDs.Add(ssid);
        // Trusting the current network switches the mode to TrustAndUntrust. The snapshot is taken
        // before saving and sending, so it matches what the service receives.
        AutomationModeValue = "TrustAndUntrust";
        AutomationNetworkSnapshot.Capture(AutomationModeValue, AutomationTrustedSSIDs);
        SaveSetting();
        // The whole config is sent so the service gets the new trusted list and mode at once, not
        // just the SSID.
        SendCommand(new { action = "update_configs", autoConnectEnabled = AutoConnectEnabled, killSwitchEnabled = KillSwitchEnabled, splitTunnelEnabled = SplitTunnelEnabled, splitTunnelExcludedApps = SplitTunnelExcludedApps.ToArray(), pl = PacketLossSeconds, pdd = PacketLossDurationSeconds, automationMode = AutomationModeValue, trustedSSIDs = AutomationTrustedSSIDs.ToArray() });
        RefreshAutomationChips();
        OnPropertyChanged(nameof(AutomationModeSummaryText));
    }

    [RelayCommand]
    private void CopyAppDetails()
    {
        try { System.Windows.Clipboard.SetText(BuildSupportSnippet()); } catch { }
    }

    [RelayCommand]
    private void CopyDiagnostics()
    {
        try
        {
            // The snippet is built once and then reused until something else replaces it.
            if (string.IsNullOrEmpty(_lastDiagnosticsSnippet)) _lastDiagnosticsSnippet = BuildSupportSnippet();
            System.Windows.Clipboard.SetText(_lastDiagnosticsSnippet);
            InAppNotification.Show("Your details are copied. You can paste them into WhatsApp or email to support.");
        }
        catch { }
    }

    [RelayCommand]
    private async void OpenLogs()
    {
        await SupportRequestService.SubmitIssueReportAsync(
            BuildSupportSnippet(_lastDiagnosticsSnippet),
            emailOverride: SupportEmail);
        InAppNotification.Show("Your details are on the way to support. You will get a reply by email.");
    }

    [RelayCommand]
    private void CollectDiagnostics()
    {
        // Both Weak and Critical use the weak-network flow. Any other level resets.
        bool isWeak = NetworkHealthLevel == "Weak" || NetworkHealthLevel == "Critical";
        IsWeakNetworkDiagnosticsActive = isWeak;
        if (isWeak)
        {
            CollectDiagnosticsWeakCommand.Execute(null);
            return;
        }

        CollectDiagnosticsResetCommand.Execute(null);
    }

    [RelayCommand]
    private void ToggleCompatibilitySettings()
    {
        CompatibilitySettingsExpanded = !CompatibilitySettingsExpanded;
    }

    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarCollapsed = !IsSidebarCollapsed;
    }

    [RelayCommand]
    private void OpenDnsEditor()
    {
        // The editor starts from the saved values, and Cancel puts them back. Edits only take
        // effect through Save.
        DnsEditEnabled = CustomDnsEnabled;
        DnsEditValue = DnsServers;
        DnsEditSaved = false;
    }

    [RelayCommand]
    private void CancelDnsEdit()
    {
        DnsEditEnabled = CustomDnsEnabled;
        DnsEditValue = DnsServers;
    }

    [RelayCommand]
    private async Task SaveDnsAsync()
    {
        // While connected, the change goes through the API. Otherwise it is stored locally for the
        // next connection.
        DnsSaveRequested = true;
        DnsEditSaved = true;
        if (_isConnected)
        {
            await _api.UpdateDnsAsync();
        }
        else
        {
            SaveSetting();
        }
    }

    [RelayCommand]
    private void ToggleFavorite(string? serverId)
    {
        if (string.IsNullOrWhiteSpace(serverId))
        {
            return;
        }

        ToggleFavoriteLocation(serverId);
    }

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        await RunInstallUpdateAsync();
    }

#endregion
    [RelayCommand]
    private async Task LoadWarrantCanaryAsync()
    {
        IsWarrantCanaryLoading = true;
        IsWarrantCanaryVisible = false;

        try
        {
            // The request times out after 20 s. Any failure leaves the card hidden, since
            // visibility was turned off above.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var response = await _http.GetFromJsonAsync<WarrantCanaryPayload>(
                $"{_api.EffectiveApiBase}/warrant-canary",
                DravetraJson.Options,
                cts.Token);

            // The card is shown only when the ok flag is true and a canary is present.
            if ((response?.Ok ?? false) && response?.Canary != null)
            {
                WarrantCanaryData = response.Canary;
                IsWarrantCanaryVisible = true;
            }
        }
        catch
        {
            // ignore — canary visibility is non-essential
        }
        finally
        {
            IsWarrantCanaryLoading = false;
        }
    }
    [RelayCommand]
    private async Task SetupTOTPAsync()
    {
        IsTOTPLoading = true;
        TOTPSetupCode = "";
        TOTPSetupError = "";
        TOTPSetupSecret = "";
        TOTPSetupQrImage = null;
        TOTPSetupSecret = "";

        try
        {
            // Setup needs a session token. The finally block still clears the loading flag after
            // this return.
            if (string.IsNullOrWhiteSpace(_mySessionToken))
            {
                TOTPSetupError = "Sign in again from the menu, then try again.";
                return;
            }
            var body = new { sessionToken = _mySessionToken };
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(36));
            var response = await _http.PostAsJsonAsync(
                $"{_api.EffectiveApiBase}/auth/totp/setup",
                body,
                DravetraJson.Options,
                cts.Token);
            // The body is read whatever the HTTP status, so the body's Ok field decides success.
            // An empty body ends with no error shown.
            var responseText = await response.Content.ReadAsStringAsync();

            if (!string.IsNullOrWhiteSpace(responseText))
            {
                var data = System.Text.Json.JsonSerializer.Deserialize<TOTPSetupResponse>(responseText, DravetraJson.Options);

                if (data?.Ok == true)
                {
                    TOTPSetupSecret = data.Secret ?? "";
                    TOTPQrCodeUrl = data.QrCodeUrl ?? "";
                    // Generate QR code from URL
                    TOTPSetupQrImage = QrCodeHelper.GenerateQrCode(data.QrCodeUrl ?? "", 200);

                    IsTOTPSetupDialogOpen = true;
                }
                else
                {
                    TOTPSetupError = data?.Error ?? "Could not start app sign-in setup. Please try again.";
                }
            }
        }
        catch (Exception ex)
        {
            TOTPSetupError = "Could not start app sign-in setup. Please try again.";
        }
        finally
        {
            IsTOTPLoading = false;
        }
    }

    [RelayCommand]
    private async Task VerifyTOTPAsync()
    {

        TOTPSetupError = "";
        IsTOTPLoading = true;

        try
        {
            if (string.IsNullOrWhiteSpace(_mySessionToken))
            {
                TOTPSetupError = "Sign in again from the menu, then try again.";
                return;
            }

            // The code is sent as typed, without trimming.
            var body = new { code = TOTPSetupCode, sessionToken = _mySessionToken };
            var url = $"{_api.EffectiveApiBase}/auth/totp/verify";

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(36));
            var response = await _http.PostAsJsonAsync(
                url,
                body,
                DravetraJson.Options,
                cts.Token);
            var responseText = await response.Content.ReadAsStringAsync();

            if (!string.IsNullOrWhiteSpace(responseText))
            {
                var data = System.Text.Json.JsonSerializer.Deserialize<TOTPSetupResponse>(responseText, DravetraJson.Options);

                if (data?.Ok == true)
                {
                    // After a successful verify the flag is saved and the full config is pushed to
                    // the service.
                    IsTOTPEnabled = true;
                    IsTOTPSetupDialogOpen = false;
                    TOTPSetupCode = "";
                    SaveSetting();
                    SendCommand(new { action = "update_configs", autoConnectEnabled = AutoConnectEnabled, killSwitchEnabled = KillSwitchEnabled, splitTunnelEnabled = SplitTunnelEnabled, splitTunnelExcludedApps = SplitTunnelExcludedApps.ToArray(), pl = PacketLossSeconds, pdd = PacketLossDurationSeconds, automationMode = AutomationModeValue, trustedSSIDs = AutomationTrustedSSIDs.ToArray() });
                }
                else
                {
                    TOTPSetupError = "That code is not right. Check the time on your phone and try again.";
                }
            }
        }
        catch (Exception ex)
        {
            TOTPSetupError = "That code is not right. Check the time on your phone and try again.";
        }
        finally
        {
            IsTOTPLoading = false;
        }
    }

    [RelayCommand]
    private void CancelTOTPSetup()
    {
        IsTOTPSetupDialogOpen = false;
        TOTPSetupCode = "";
        TOTPSetupError = "";
        TOTPSetupSecret = "";
        TOTPQrCodeUrl = "";
        TOTPSetupQrImage = null;
    }

    [RelayCommand]
    private void ShowDisable2FA()
    {
        IsDisable2FADialogOpen = true;
        Disable2FACode = "";
        Disable2FAError = "";
    }

    [RelayCommand]
    private void CancelDisable2FA()
    {
        IsDisable2FADialogOpen = false;
        Disable2FACode = "";
        Disable2FAError = "";
    }

    [RelayCommand]
    private async Task DisableTOTPAsync()
    {
        IsDisable2FALoading = true;
        Disable2FAError = "";

        try
        {
            // Unlike setup and verify, there is no token check here; the request is sent with the
            // current token.
            var body = new { code = Disable2FACode, sessionToken = _mySessionToken };
            var url = $"{_api.EffectiveApiBase}/auth/totp/disable";

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(28));
            var response = await _http.PostAsJsonAsync(
                url,
                body,
                DravetraJson.Options,
                cts.Token);
            var responseText = await response.Content.ReadAsStringAsync();

            if (!string.IsNullOrWhiteSpace(responseText))
            {
                var data = System.Text.Json.JsonSerializer.Deserialize<TOTPSetupResponse>(responseText, DravetraJson.Options);

                if (data?.Ok == true)
                {
                    IsTOTPEnabled = false;
                    IsDisable2FADialogOpen = false;
                    Disable2FACode = "";
                    SaveSetting();
                    SendCommand(new { action = "update_configs", autoConnectEnabled = AutoConnectEnabled, killSwitchEnabled = KillSwitchEnabled, splitTunnelEnabled = SplitTunnelEnabled, splitTunnelExcludedApps = SplitTunnelExcludedApps.ToArray(), pl = PacketLossSeconds, pdd = PacketLossDurationSeconds, automationMode = AutomationModeValue, trustedSSIDs = AutomationTrustedSSIDs.ToArray() });
                }
                else
                {
                    Disable2FAError = "That code is not right. Please try again.";
                }
            }
        }
        catch (Exception ex)
        {
            Disable2FAError = "That code is not right. Please try again.";
            Debug.WriteLine($"[2FA-Disable] {ex}");
        }
        finally
        {
            IsDisable2FALoading = false;
        }
    }

    // MARK: - Passkeys

    [RelayCommand]
    private async Task EnrollPasskeyAsync()
    {
        PasskeyListMessage = "";
        // The local authenticator is checked first, so no API call is made on a PC without
        // fingerprint or face sign-in.
        if (!PasskeyEnrollment.IsWindowsBiometricAuthenticatorLikelyAvailable())
        {
            PasskeyListMessage = "Use fingerprint or face sign-in in Windows settings first, then try again.";
            return;
        }
        if (_api.IsBlank)
        {
            PasskeyListMessage = ApiUnreachableMessage;
            return;
        }

        IsPasskeyEnrolling = true;
        try
        {
            var r = await _api.PasskeyEnrollAsync();
            // The success text is set whenever there is no error message, even if the status is
            // not "ok". Only the branches below act on the status.
            PasskeyListMessage = string.IsNullOrWhiteSpace(r.ErrorMessage)
                ? "Added. You can use fingerprint or face this PC when signing in."
                : r.ErrorMessage;
            if (r.Ok && string.Equals(r.Data?.Status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                // This toggles the list. If the list is open it only closes; if it is closed it
                // opens and reloads.
                await TogglePasskeysAsync();
                InAppNotification.Show("A fingerprint or face is now saved for this account on this PC. Use the Sign in with fingerprint or face button next time.");
            }
            else if (!r.Ok)
            {
                InAppNotification.Show(PasskeyListMessage);
            }
        }
        catch (Exception ex)
        {
            PasskeyListMessage = string.IsNullOrWhiteSpace(ex.Message) ? "Could not add this device." : ex.Message;
        }
        finally
        {
            IsPasskeyEnrolling = false;
        }
    }

    [RelayCommand]
    private async Task TogglePasskeysAsync()
    {
        if (PasskeysExpanded)
        {
            PasskeysExpanded = false;
            return;
        }
        PasskeysExpanded = true;
        IsPasskeysLoading = true;
        PasskeyListMessage = "";
        PasskeyRows.Clear();
        try
        {
            var r = await _api.PasskeyListAsync();
            // The empty check runs before the forbidden check, so a forbidden reply with no items
            // shows the empty message.
            if (!r.Ok || r.Data == null || r.Data.Items == null || r.Data.Items.Count == 0)
            {
                PasskeyListMessage = string.IsNullOrWhiteSpace(r.ErrorMessage)
                    ? "Nothing saved on this account. Turn 2FA on above to add a fingerprint or face key."
                    : r.ErrorMessage;
                return;
            }
            if (string.Equals(r.Data.Status, "forbidden", StringComparison.OrdinalIgnoreCase))
            {
                PasskeyListMessage = "Turn off 2FA to see your devices here.";
                return;
            }
            foreach (var item in r.Data.Items)
            {
                // Rows without an id are skipped, and ids are trimmed so removal matching uses the
                // clean value.
                if (string.IsNullOrWhiteSpace(item.Id)) continue;
                PasskeyRows.Add(new PasskeyRow
                {
                    Id = item.Id.Trim(),
                    Name = string.IsNullOrWhiteSpace(item.Name) ? "Windows PC" : item.Name!.Trim(),
                    CreatedAtText = FormatPasskeyDate(item.CreatedAt)
                });
            }
        }
        catch (Exception ex)
        {
            PasskeyListMessage = string.IsNullOrWhiteSpace(ex.Message) ? "Could not load devices." : ex.Message;
        }
        finally
        {
            IsPasskeysLoading = false;
        }
    }

    [RelayCommand]
    private void AskRemovePasskey(PasskeyRow? row)
    {
        if (row == null) return;
        // Only one row can wait for removal confirmation. Starting another cancels the previous
        // one.
        if (!string.IsNullOrEmpty(_passkeyPendingRemoveId) && _passkeyPendingRemoveId != row.Id)
        {
            CancelRemovePasskey(_passkeyRows.FirstOrDefault(r => r.Id == _passkeyPendingRemoveId));
        }
        _passkeyPendingRemoveId = row.Id;
        row.IsPendingRemoval = true;
    }

    [RelayCommand]
    private void CancelRemovePasskey(PasskeyRow? row)
    {
        if (row == null) return;
        row.IsPendingRemoval = false;
        if (string.Equals(_passkeyPendingRemoveId, row.Id, StringComparison.Ordinal))
        {
            _passkeyPendingRemoveId = null;
        }
    }

    [RelayCommand]
    private async void AskRenamePasskey(PasskeyRow? row)
    {
        if (row == null) return;
        // Starting a rename cancels any pending removal, so both prompts are never shown together.
        if (!string.IsNullOrEmpty(_passkeyPendingRemoveId))
        {
            var pendingRow = _passkeyRows.FirstOrDefault(r => r.Id == _passkeyPendingRemoveId);
            if (pendingRow != null) CancelRemovePasskey(pendingRow);
        }
        row.RenameDraft = row.Name;
        row.IsRenaming = true;
        try
        {
            // The short wait lets the rename box appear before focus is requested.
            await Task.Delay(16);
            row.RequestRenameFocus = true;
        }
        catch { }
    }

    [RelayCommand]
    private void CancelRenamePasskey(PasskeyRow? row)
    {
        if (row == null) return;
        row.IsRenaming = false;
    }

    [RelayCommand]
    private async Task SaveRenamePasskeyAsync(PasskeyRow? row)
    {
        if (row == null) return;
        // Whitespace-only names are rejected before any call is made.
        var name = (row.RenameDraft ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            InAppNotification.Show("Pick a name so you can tell this device apart.");
            return;
        }
        // The editor closes before the call. On failure the shown name stays the old one.
        row.IsRenaming = false;
        PasskeyListMessage = "";
        var r = await _api.PasskeyRenameAsync(row.Id, name);
        if (!r.Ok)
        {
            PasskeyListMessage = r.ErrorMessage ?? "Could not save the new name.";
            InAppNotification.Show("Could not save the new name.");
            return;
        }
        row.Name = name;
        InAppNotification.Show("Device name saved.");
    }
}
