/*
 * Runs the first-launch walkthrough: StartAsync settles on a Free or Pro flow, either from a flow
 * passed in or by loading the account within a short time limit, and skips the walkthrough if that
 * account already saw it. Step and Phase are the shared state; every visibility flag, the progress
 * values and the backdrop opacities are computed from them and re-announced whenever either
 * changes. The relay commands move between steps, and Finish or ContinueToPro records completion
 * per account in a semicolon-separated list under the current user's registry key, which HasSeen
 * reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.ViewModels
{
    /// <summary>
    /// One selectable reason on the Intent step, with the copy shown for it.
    /// </summary>
    public sealed record OnboardingIntent(
        string Key,
        string Title,
        string Subtitle,
        string Headline,
        string Body,
        string PaywallContext);

    public partial class OnboardingViewModel : ObservableObject
    {
        /// <summary>
        /// Registry value names, one per flow, each holding the list of accounts that finished that
        /// flow.
        /// </summary>
        private const string FreeKey = "OnboardedFree";
        private const string ProKey = "OnboardedPro";
        private const int FreeSteps = 5;
        private const int ProSteps = 3;
        /// <summary>
        /// If the account has not loaded within this time, StartAsync gives up and skips onboarding
        /// for this launch.
        /// </summary>
        private static readonly TimeSpan DecideTimeout = TimeSpan.FromSeconds(2.5);

        private readonly Func<Task<AccountInfo>> _loadAccount;
        private readonly Action _onFinished;
        private readonly OnboardingFlow? _pendingFlow;
        private readonly string? _pendingAccount;
        private readonly bool _replay;
        /// <summary>
        /// Null until StartAsync runs, and it stays null if a passed-in flow came with no account;
        /// MarkSeen then records nothing and Show skips the seen-check.
        /// </summary>
        private string? _account;

        [ObservableProperty] private OnboardingPhase _phase;
        [ObservableProperty] private int _step;
        [ObservableProperty] private OnboardingIntent? _selectedIntent;

        private static string RegistryPath => LocalSettings.KeyPath;

        /// <summary>
        /// User-selectable reasons. The last one falls back to the universal copy.
        /// </summary>
        public IReadOnlyList<OnboardingIntent> Intents { get; } = new[]
        {
            new OnboardingIntent(
                "publicWifi", "Public Wi-Fi", "I use networks I don't control",
                Headline: "On a network you don't control, whoever runs it can see where you go.",
                Body:     "Dravetra makes that traffic unreadable, even to the person running the network.",
                PaywallContext: "Protection on every network you don't control"),
            new OnboardingIntent(
                "tracking", "Being tracked", "I don't want to be profiled",
                Headline: "Your IP address is the one identifier you can't clear like a cookie.",
                Body:     "Dravetra replaces it with an address shared by many people at once.",
                PaywallContext: "An IP address that isn't yours alone"),
            new OnboardingIntent(
                "content", "Content from home", "I want to reach things from home",
                Headline: "Sites decide what to show you based on where your connection appears to be.",
                Body:     "Dravetra lets you choose where that is, in a click.",
                PaywallContext: "Your pick of countries worldwide"),
            new OnboardingIntent(
                "privacy", "Just privacy", "No specific reason, I just want it",
                Headline: "Privacy shouldn't need configuring.",
                Body:     "Dravetra encrypts everything the moment you connect, with no setup to get right.",
                PaywallContext: "Private by default, everywhere"),
            new OnboardingIntent(
                "other", "Something else", "",
                Headline: "Privacy shouldn't need configuring.",
                Body:     "Dravetra encrypts everything the moment you connect, with no setup to get right.",
                PaywallContext: "Private by default, everywhere"),
        };

        /// <summary>
        /// <paramref name="pendingFlow"/> carries an already-resolved flow, so
        /// StartAsync skips loading the account.
        /// </summary>
        public OnboardingViewModel(
            Func<Task<AccountInfo>> loadAccount,
            OnboardingFlow? pendingFlow,
            string? pendingAccount,
            Action onFinished,
            bool replay = false)
        {
            _loadAccount = loadAccount;
            _pendingFlow = pendingFlow;
            _pendingAccount = pendingAccount;
            _onFinished = onFinished;
            _replay = replay;
        }

        public int TotalSteps => Phase == OnboardingPhase.Pro ? ProSteps : FreeSteps;
        /// <summary>
        /// Counts the current step as done: Free step 0 gives 1/5 = 0.2, and the last step gives
        /// 1.0.
        /// </summary>
        public double Progress => (double)(Step + 1) / TotalSteps;
        /// <summary>
        /// Runs from 0 on the first step to 1 on the last, e.g. Free step 2 gives 2/4 = 0.5; the
        /// guard prevents dividing by zero if a flow had one step.
        /// </summary>
        public double BackdropProgress => TotalSteps <= 1 ? 1.0 : (double)Step / (TotalSteps - 1);
        /// <summary>
        /// Rises from 0.55 to 1.0 across the flow; at Free step 2 it is 0.55 + 0.45 * 0.5 = 0.775.
        /// </summary>
        public double HazeOpacity => 0.55 + 0.45 * BackdropProgress;
        /// <summary>
        /// Rises from 0.09 to 0.2025; at Free step 2 it is (0.2 + 0.125) * 0.45 = 0.14625.
        /// </summary>
        public double WashOpacity => (0.2 + 0.25 * BackdropProgress) * 0.45;

        // Free has 5 steps, Pro has 3.
        public bool ShowHook => Phase == OnboardingPhase.Free && Step == 0;
        public bool ShowIntent => Phase == OnboardingPhase.Free && Step == 1;
        public bool ShowMirror => Phase == OnboardingPhase.Free && Step == 2;
        public bool ShowValue => Phase == OnboardingPhase.Free && Step == 3;
        public bool ShowPaywall => Phase == OnboardingPhase.Free && Step == 4;
        public bool ShowProWelcome => Phase == OnboardingPhase.Pro && Step == 0;
        public bool ShowProDisclosure => Phase == OnboardingPhase.Pro && Step == 1;
        public bool ShowProUnlocked => Phase == OnboardingPhase.Pro && Step == 2;

        /// <summary>
        /// Before an intent is picked, the mirror shows the "privacy" entry's copy, the same copy
        /// "other" carries.
        /// </summary>
        public string MirrorHeadline => (SelectedIntent ?? Intents[3]).Headline;
        public string MirrorBody => (SelectedIntent ?? Intents[3]).Body;
        /// <summary>
        /// Stays null until an intent is picked, unlike the mirror text, which has a fallback.
        /// </summary>
        public string? PaywallContext => SelectedIntent?.PaywallContext;
        public string PermissionNote => "Dravetra's background service is what creates the encrypted tunnel and applies the kill switch. It was installed with the app, and it doesn't give us access to anything else on your PC.";

        /// <summary>
        /// Raises change notifications for every computed member that depends
        /// on Phase or Step.
        /// </summary>
        private void NotifyStepDependents()
        {
            // The computed members raise no notifications of their own, so any new member that
            // reads Step or Phase must be added here or the view will not refresh it.
            OnPropertyChanged(nameof(TotalSteps));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(BackdropProgress));
            OnPropertyChanged(nameof(HazeOpacity));
            OnPropertyChanged(nameof(WashOpacity));
            OnPropertyChanged(nameof(ShowHook));
            OnPropertyChanged(nameof(ShowIntent));
            OnPropertyChanged(nameof(ShowMirror));
            OnPropertyChanged(nameof(ShowValue));
            OnPropertyChanged(nameof(ShowPaywall));
            OnPropertyChanged(nameof(ShowProWelcome));
            OnPropertyChanged(nameof(ShowProDisclosure));
            OnPropertyChanged(nameof(ShowProUnlocked));
        }
        partial void OnPhaseChanged(OnboardingPhase value) => NotifyStepDependents();
        partial void OnStepChanged(int value) => NotifyStepDependents();
        partial void OnSelectedIntentChanged(OnboardingIntent? value)
        {
            OnPropertyChanged(nameof(MirrorHeadline));
            OnPropertyChanged(nameof(MirrorBody));
            OnPropertyChanged(nameof(PaywallContext));
        }

        public async Task StartAsync()
        {
            OnboardingFlow flow;
            if (_pendingFlow is { } provided)
            {
                flow = provided;
                _account = _pendingAccount;
            }
            else
            {
                // The load is capped at DecideTimeout, so a slow or failed lookup gives null
                // instead of stalling the window.
                var account = await LoadAccountBoundedAsync();
                // Without an email, completion could neither be checked nor recorded, so
                // onboarding is skipped rather than shown.
                if (account == null || string.IsNullOrWhiteSpace(account.Email))
                {
                    Logger.Warn("Onboarding: account load failed or timed out - skipping onboarding this launch");
                    _onFinished();
                    return;
                }
                _account = account.Email;
                // Either signal is enough for Pro; VpnAccess counts only when it equals true.
                flow = (account.HasActiveAccess || account.VpnAccess == true)
                    ? OnboardingFlow.Pro
                    : OnboardingFlow.Free;
            }

            Show(flow);
        }

        /// <summary>
        /// Loads the account, giving up after DecideTimeout.
        /// </summary>
        private async Task<AccountInfo?> LoadAccountBoundedAsync()
        {
            try
            {
                var load = _loadAccount();
                // A timeout only stops the wait: the load keeps running and its result is thrown
                // away.
                var winner = await Task.WhenAny(load, Task.Delay(DecideTimeout));
                // Awaiting the finished load again returns its result or rethrows its exception,
                // which the catch below turns into null.
                return winner == load ? await load : null;
            }
            catch (Exception ex)
            {
                Logger.Warn($"Onboarding: account lookup failed: {ex.Message}");
                return null;
            }
        }

        private void Show(OnboardingFlow flow)
        {
            // A replay bypasses the seen-check.
            if (!_replay && _account is not null && HasSeen(_account, flow))
            {
                _onFinished();
                return;
            }
            // Step is reset before Phase changes, so no notification reports a step beyond the new
            // flow's length; Free step 4 under Pro's three steps would give Progress 5/3.
            Step = 0;
            Phase = flow == OnboardingFlow.Pro ? OnboardingPhase.Pro : OnboardingPhase.Free;
        }

        [RelayCommand]
        private void Next()
        {
            // Stops on the last step; leaving the flow is left to Finish or ContinueToPro.
            if (Step < TotalSteps - 1)
                Step += 1;
        }

        [RelayCommand]
        private void PickIntent(OnboardingIntent option)
        {
            // The intent is set before the step, so the mirror copy is already current when
            // ShowMirror turns true.
            SelectedIntent = option;
            // Goes straight from Intent (1) to Mirror (2).
            Step = 2;
        }

        [RelayCommand]
        private void SeePlans() => Step = FreeSteps - 1;

        [RelayCommand]
        private void Finish()
        {
            // Records only the flow being shown; finishing Pro does not mark Free.
            MarkSeen(Phase == OnboardingPhase.Pro ? OnboardingFlow.Pro : OnboardingFlow.Free);
            _onFinished();
        }

        /// <summary>
        /// Free -> Pro transition. Marks Free seen, then shows the Pro flow
        /// unless it was already seen for this account.
        /// </summary>
        public void ContinueToPro()
        {
            // Free is recorded first, so it is kept even if the Pro flow is then skipped.
            MarkSeen(OnboardingFlow.Free);
            // Unlike Show, this check does not look at the replay flag.
            if (_account is not null && HasSeen(_account, OnboardingFlow.Pro))
            {
                _onFinished();
                return;
            }
            Step = 0;
            Phase = OnboardingPhase.Pro;
        }

        private void MarkSeen(OnboardingFlow flow)
        {
            // With no account there is no list entry to write, so completion is not recorded and
            // the flow shows again next launch.
            if (string.IsNullOrWhiteSpace(_account)) return;
            try
            {
                // CreateSubKey opens the key, creating it if needed, with write access.
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                if (key is null) return;
                var valueName = flow == OnboardingFlow.Pro ? ProKey : FreeKey;
                var accounts = ReadAccounts(key.GetValue(valueName) as string);
                // Entries are lowercased, so the same account in another letter case matches; Add
                // returns false for an account already listed, and then nothing is written. The
                // order of entries in the rewritten list is not specified.
                if (accounts.Add(_account.ToLowerInvariant()))
                    key.SetValue(valueName, string.Join(';', accounts), RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                // A registry failure is logged and swallowed, so finishing onboarding never fails;
                // the flow may simply show again later.
                Logger.Warn($"Onboarding: could not record completion: {ex.Message}");
            }
        }

        public static bool HasSeen(string account, OnboardingFlow flow)
        {
            // Blank accounts never match, so onboarding is shown.
            if (string.IsNullOrWhiteSpace(account)) return false;
            try
            {
                // OpenSubKey is read-only and returns null if the key was never created, which
                // counts as not seen.
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                if (key is null) return false;
                var valueName = flow == OnboardingFlow.Pro ? ProKey : FreeKey;
                return ReadAccounts(key.GetValue(valueName) as string)
                    .Contains(account.ToLowerInvariant());
            }
            catch (Exception ex)
            {
                Logger.Warn($"Onboarding: could not read completion: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Parses the stored list: entries are split on ';', trimmed and lowercased, and empty
        /// entries are dropped, so "A;;b " gives {"a", "b"}.
        /// </summary>
        private static HashSet<string> ReadAccounts(string? raw) =>
            string.IsNullOrEmpty(raw)
                ? new HashSet<string>(StringComparer.Ordinal)
                : raw.Split(';', StringSplitOptions.RemoveEmptyEntries)
                     .Select(a => a.Trim().ToLowerInvariant())
                     .ToHashSet(StringComparer.Ordinal);
    }
}
