using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Windows.Security.Credentials.UI;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

/// <summary>
/// Adopting the account's settings, onboarding, exit, Windows Hello availability and app links.
/// </summary>
public partial class MainViewModel
{
    /// <summary>
    /// Takes the account's tunnel choices as the truth. The handlers of these four settings skip
    /// echoing them back to the account while this runs; the local copy is still written.
    /// </summary>
    private void AdoptServerSettings(AccountSettings settings)
    {
        _adoptingServerSettings = true;
        try
        {
            TrafficPaddingEnabled = settings.TrafficPaddingEnabled;
            ObfuscationEnabled = settings.ObfuscationEnabled;
            CustomDnsServer = settings.CustomDnsServer ?? "";
            DnsBlockingEnabled = settings.DnsBlockingEnabled;
        }
        finally
        {
            _adoptingServerSettings = false;
        }
    }

    /// <summary>
    /// Starts the onboarding for the session that just began. A sign-up hands over the flow it
    /// already knows; otherwise the onboarding asks the account. It clears itself when done.
    /// </summary>
    private void BeginOnboarding()
    {
        var flow = _pendingOnboardingFlow;
        var account = _pendingOnboardingAccount;
        _pendingOnboardingFlow = null;
        _pendingOnboardingAccount = null;
        OnboardingViewModel? onboarding = null;
        onboarding = new OnboardingViewModel(
            () => _api.GetAccountAsync(),
            flow,
            account,
            () => { if (ReferenceEquals(Onboarding, onboarding)) Onboarding = null; });
        Onboarding = onboarding;
        _ = onboarding.StartAsync();
    }

    /// <summary>
    /// The onboarding's step decides which screen shows and whether the paywall is embedded; the
    /// intent it picked is carried to that paywall.
    /// </summary>
    private void OnOnboardingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, Onboarding) || Onboarding is not { } onboarding) return;
        PaywallContext = onboarding.PaywallContext;
        OnPropertyChanged(nameof(IsPaywallEmbedded));
        OnPropertyChanged(nameof(ShowOnboarding));
        OnPropertyChanged(nameof(ShowMainContent));
    }

    private static void LogWarning(string message) => Logger.Warn(message);

    /// <summary>
    /// Called by the app before it quits or Windows ends the session: the whole session is torn
    /// down and the service confirms nothing is left holding traffic.
    /// </summary>
    internal Task PrepareForExitAsync() => ExitSessionAsync(null);

    /// <summary>Whether Windows Hello can verify the user on this PC right now.</summary>
    internal async Task CheckBiometricAvailabilityAsync()
    {
        try
        {
            var availability = await UserConsentVerifier.CheckAvailabilityAsync();
            BiometricAvailable = availability == UserConsentVerifierAvailability.Available;
        }
        catch (Exception ex)
        {
            Logger.Warn($"Windows Hello availability check failed: {ex.Message}");
            BiometricAvailable = false;
        }
    }

    /// <summary>A link handed over on the command line or by a second launch.</summary>
    internal void OpenAppLink(AppLink link)
    {
        switch (link)
        {
            case AppLink.Connect:
                if (IsLoggedIn && IsDisconnected) _ = ConnectAsync();
                break;
            case AppLink.Disconnect:
                if (IsLoggedIn) _ = DisconnectAsync();
                break;
            case AppLink.Settings:
                if (ShowMainContent) Navigate("Settings");
                break;
        }
    }
}
