/*
 * Reacts to changes in the view model's generated observable properties by raising change
 * notifications for the computed properties that depend on them, and by running side effects. View
 * changes adjust the sidebar and panel state, and opening Settings starts an upsell offer.
 * Recovery input is sanitized as it is typed. A change of connected server increments a generation
 * counter, persists the server id to the per-user registry, and refreshes the connection display.
 * Tier changes either clear the locked locations or turn off paid-only selections.
 */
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
    /// Network loss and stealth holding both feed the same held-traffic state, so a change to
    /// either one re-evaluates it.
    /// </summary>
    partial void OnIsNetworkUnavailableChanged(bool value) => NotifyTrafficHeld();
    partial void OnIsStealthHoldingChanged(bool value) => NotifyTrafficHeld();

    partial void OnActiveViewChanged(string value)
    {
        OnPropertyChanged(nameof(OverlayTitle));
        OnPropertyChanged(nameof(RootView));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(BackLabel));
        OnPropertyChanged(nameof(PageTitle));
        SidebarView = RootView;
        // On narrow layouts every view change collapses the sidebar, while wide layouts keep its
        // current state.
        if (!IsWideLayout)
        {
            IsSidebarCollapsed = true;
        }
        IsPanelOpen = true;
        if (value == "Settings")
        {
            // The offer is not awaited, so the view change finishes without waiting for it.
            _ = OfferSettingsUpsellAsync();
        }
    }

    partial void OnIsRecoverModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowRecover));
        OnPropertyChanged(nameof(ShowLogin));
    }

    partial void OnRecoverStepChanged(int value)
    {
        OnPropertyChanged(nameof(RecoverStepIsEmail));
        OnPropertyChanged(nameof(RecoverStepIsPhrase));
        OnPropertyChanged(nameof(RecoverStepIsPassword));
        OnPropertyChanged(nameof(RecoverStepIsDone));
        OnPropertyChanged(nameof(RecoverStepIsActive));
    }

    partial void OnRecoverUsernameChanged(string value)
    {
        // Lowercases the input and drops any character that is not in UsernameAllowed. For
        // example, if UsernameAllowed holds only lowercase letters, "Ab C" becomes "abc".
        var cleaned = new string(value.ToLowerInvariant().Where(UsernameAllowed.Contains).ToArray());
        // The assignment only happens when the text changed. It re-enters this handler once with
        // the cleaned value, which passes unchanged and ends the recursion.
        if (cleaned != value) { RecoverUsername = cleaned; }
        OnPropertyChanged(nameof(CanStartRecovery));
        OnPropertyChanged(nameof(RecoverFullEmail));
    }

    partial void OnRecoverNewPasswordChanged(string value)
    {
        OnPropertyChanged(nameof(CanCompleteRecovery));
        OnPropertyChanged(nameof(RecoverConfirmPasswordError));
    }

    partial void OnRecoverConfirmPasswordChanged(string value)
    {
        OnPropertyChanged(nameof(CanCompleteRecovery));
        OnPropertyChanged(nameof(RecoverConfirmPasswordError));
    }

    partial void OnRecoverNoticeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowRecoveryWordCount));
    }

    partial void OnIsRecoverBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartRecovery));
        OnPropertyChanged(nameof(CanCompleteRecovery));
    }

    partial void OnIsYearlyBillingChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedPlanId));
        OnPropertyChanged(nameof(VpnPriceText));
        OnPropertyChanged(nameof(ProPriceText));
        OnPropertyChanged(nameof(IsMonthlyBilling));
    }

    partial void OnSelectedPlanTypeChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedPlanId));
        OnPropertyChanged(nameof(IsVpnSelected));
        OnPropertyChanged(nameof(IsProSelected));
    }

    partial void OnConnectedServerChanged(ServerInfo? value)
    {
        // Increments atomically on every change, including a change to null.
        Interlocked.Increment(ref _connectionGeneration);
        // _lastMapServer keeps the last non-null server across a disconnect, while
        // _savedConnectedServerId is cleared.
        if (value != null)
        {
            _lastMapServer = value;
        }
        _savedConnectedServerId = value?.Id;
        // A failed registry write is swallowed so the notifications below still run. A disconnect
        // stores an empty string.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
            key?.SetValue("ConnectedServerId", value?.Id ?? "", Microsoft.Win32.RegistryValueKind.String);
        }
        catch { }
        NotifyActiveServer();
        NotifyConnectionPresentation();
    }

    partial void OnIsFreeTierChanged(bool value)
    {
        OnPropertyChanged(nameof(PlanDisplayName));
        OnPropertyChanged(nameof(SelectedLocationSubtitle));

        // Leaving the free tier only clears the locked list. Entering it disables multi-hop and
        // drops paid selections.
        if (!value)
        {
            LockedLocations.Clear();
            return;
        }

        MultiHopEnabled = false;
        DropPaidSelection();
    }

    partial void OnServerP2POnlyChanged(bool value)
    {
        PersistSetting("ServerP2POnly", value);
    }
}
