using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldaLia.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VeldaLia.ViewModels;

/// <summary>
/// One row of the comparison matrix, spelled out per tier.
/// </summary>
public sealed record UpsellRow(string Label, string Free, string Pro);

/// <summary>
/// The upsell card, and the page it shows, as an observable object.
/// The actions go through IUpsellHost; the wording comes from UpsellCopy and
/// the reporting from UpsellVisit.
/// </summary>
public partial class UpsellCardViewModel : ObservableObject
{
    /// <summary>Three seconds between payment checks.</summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    /// <summary>Sixty checks, three minutes at PollInterval.</summary>
    private const int PollAttempts = 60;

    private readonly IUpsellHost _host;
    private readonly UpsellVisit _visit;

    private UpsellVisit _followOn;
    private CancellationTokenSource _poll;

    /// <summary>Which face the card is showing: the prompt, the comparison, or awaiting payment.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComparison), nameof(IsShort), nameof(IsAwaiting),
        nameof(Title), nameof(Body), nameof(ShowsIcon), nameof(PrimaryText),
        nameof(SecondaryText), nameof(ShowsFinePrint), nameof(Renewal),
        nameof(ShowsPriceLine), nameof(ShowsConnectHere))]
    private UpsellPage _page;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMonthly), nameof(Renewal))]
    private bool _isYearly = true;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _error;
    [ObservableProperty] private string _status;

    /// <param name="prompt">Which card this is.</param>
    /// <param name="freeCities">The cities the free configs bring.</param>
    /// <param name="prices">What amounts to show.</param>
    /// <param name="host">What this surface cannot do by itself.</param>
    internal UpsellCardViewModel(UpsellPrompt prompt, IReadOnlyList<string> freeCities,
        UpsellPrices prices, IUpsellHost host)
    {
        Prompt = prompt;
        FreeCities = freeCities;
        Prices = prices;
        _host = host;

        // The visit is a follow-on (it reports nothing) when the prompt does not report by itself, so a prompt that
        // reports is not counted a second time here.
        _visit = new UpsellVisit(prompt.Surface, isFollowOn: !prompt.Reports);

        Rows = UpsellCopy.ComparisonRows(freeCities.Count)
            .Select(r => new UpsellRow(r.Item1, r.Item2, r.Item3)).ToList();
    }

    public UpsellPrompt Prompt { get; }

    public IReadOnlyList<string> FreeCities { get; }

    public UpsellPrices Prices { get; }

    public IReadOnlyList<UpsellRow> Rows { get; }

    /// <summary>
    /// A prompt whose ShowsComparison is set opens straight on the comparison; IsShort is false in
    /// exactly those cases where IsComparison is true on the prompt page.
    /// </summary>
    public bool IsComparison => Page == UpsellPage.Comparison
                                || (Page == UpsellPage.Prompt && Prompt.ShowsComparison);

    public bool IsShort => Page == UpsellPage.Prompt && !Prompt.ShowsComparison;

    public bool IsAwaiting => Page == UpsellPage.Awaiting;

    public bool IsMonthly => !IsYearly;

    public bool ShowsIcon => !IsShort || Prompt.Kind == UpsellKind.PlusExpiringSoon;

    public bool ShowsFinePrint => IsComparison || (IsShort && Prompt.BuysDirectly);

    public bool ShowsPriceLine => IsShort && Prompt.Kind != UpsellKind.PublicExitBlocked;

    public bool ShowsConnectHere => IsShort && Prompt.Kind == UpsellKind.PublicExitBlocked;

    public string ConnectHereText => "Connect this PC instead";

    /// <summary>
    /// The comparison always uses the SignIn wording, whichever prompt led to it.
    /// </summary>
    public string Title => IsAwaiting
        ? "Finish checkout in your browser"
        : UpsellCopy.Title(IsComparison ? UpsellPrompt.SignIn : Prompt);

    public string Body => IsAwaiting
        ? "Checkout is open in your browser, already signed in. Dravetra Pro starts here as soon as it is paid."
        : UpsellCopy.Body(IsComparison ? UpsellPrompt.SignIn : Prompt, FreeCities);

    public string PriceLine => UpsellCopy.PriceLine(Prices);

    public string YearlySub => UpsellCopy.YearlySub(Prices);

    /// <summary>
    /// A short prompt always shows the yearly renewal, because it always buys yearly.
    /// </summary>
    public string Renewal => UpsellCopy.Renewal(Prices, IsYearly || IsShort);

    public string PlusLink => UpsellCopy.PlusLink(Prices);

    public string PrimaryText
    {
        get
        {
            if (Page == UpsellPage.Awaiting) return "Check payment status";
            if (IsComparison) return "Continue to checkout";
            if (Prompt.Kind == UpsellKind.PublicExitBlocked) return "Get Dravetra Pro";

            return Prompt.BuysDirectly ? "Get Dravetra Pro" : "See Dravetra Pro";
        }
    }

    public string SecondaryText => Page == UpsellPage.Awaiting
        ? "Close"
        : IsComparison ? "Continue with Free" : "Not now";

    /// <summary>
    /// Count the appearance. The presenter calls this when the card is put on
    /// screen.
    /// </summary>
    internal void Appeared() => _host.ReportUpsell(_visit.Appeared());

    #region Actions

    [RelayCommand]
    private void ChoosePlan(string plan) => IsYearly = plan == "yearly";

    /// <summary>
    /// The main button. On the prompt it either opens the comparison or goes
    /// straight to checkout. On the comparison it buys. On "awaiting payment"
    /// it checks.
    /// </summary>
    [RelayCommand]
    private async Task PrimaryAsync()
    {
        // IsBusy guards against a second press while checkout or a check is still running.
        if (IsBusy) return;
        if (IsAwaiting) { await CheckOnceAsync(); return; }

        // This kind never opens checkout here; the host shows the plans instead.
        if (Prompt.Kind == UpsellKind.PublicExitBlocked) { _host.OpenPlans(this); return; }
        if (IsShort && !Prompt.BuysDirectly)
        {
            _host.ReportUpsell(_visit.UpgradeTapped());
            // From here on the comparison is a second visit; Secondary and CheckoutAsync skip
            // their own reports when this is set, so the tap on the prompt is not counted twice.
            _followOn = new UpsellVisit(Prompt.Surface, isFollowOn: true);
            Page = UpsellPage.Comparison;
            return;
        }

        // A short prompt that buys directly has no plan picker, so it always checks out yearly,
        // the same rule Renewal uses.
        await CheckoutAsync(IsYearly || IsShort ? "bundle_yearly" : "bundle_monthly");
    }

    [RelayCommand]
    private void Secondary()
    {
        // After the comparison was opened the decline is not reported; it was already recorded as
        // an upgrade tap.
        if (_followOn == null) _host.ReportUpsell(_visit.Declined());
        Dismiss();
    }

    [RelayCommand]
    private void OpenPlus()
    {
        (_followOn ?? _visit).HandedOff();
        StopPolling();
        _host.OpenVpnPlus(this);
    }

    [RelayCommand]
    private void OpenLink(string url) => _host.OpenLink(url);

    [RelayCommand]
    private void ConnectHere()
    {
        Dismiss();
        _host.ConnectHere();
    }

    #endregion

    internal void Dismiss()
    {
        StopPolling();
        _host.CloseUpsell(this);
    }

    #region Checkout and polling

    private async Task CheckoutAsync(string plan)
    {
        // On the prompt this is the only tap report; after the comparison it was already reported
        // when the comparison opened.
        if (_followOn == null) _host.ReportUpsell(_visit.UpgradeTapped());
        IsBusy = true;
        Error = null;

        try
        {
            var url = await _host.CheckoutUrlAsync(plan);
            // Only an https link is handed to the browser; anything else stays on the current page
            // with an error.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Error = "Received an invalid checkout link. Please try again.";
                return;
            }

            _host.OpenLink(url);
            Status = null;
            Page = UpsellPage.Awaiting;
            // Polling starts only after the page shows "awaiting", so a payment found by the first
            // check closes a card that is already waiting.
            StartPolling();
        }
        catch (Exception ex)
        {
            Services.Logger.Warn("Upgrade checkout failed: " + ex.Message);
            Error = "Could not start checkout: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Poll until the account shows paid, at most PollAttempts times. Each check
    /// runs on the UI thread, so a payment made on the website shows up here
    /// without restarting the client.
    /// </summary>
    private void StartPolling()
    {
        StopPolling();
        // The loop holds its own token, not _poll, so a later StartPolling or StopPolling cancels
        // this loop even after _poll is replaced or cleared.
        var cts = _poll = new CancellationTokenSource();

        _ = Task.Run(async () =>
        {
            for (int attempt = 0;
                 attempt < PollAttempts && !cts.IsCancellationRequested;
                 attempt++)
            {
                // Delay first, then check, so the first check comes one PollInterval after the
                // browser opens.
                try { await Task.Delay(PollInterval, cts.Token); }
                catch (OperationCanceledException) { return; }

                // RefreshPaidAsync and Succeed touch the host and bound properties, so they run on
                // the UI thread through OnUi.
                // A check that fails counts as unpaid, so one network error does not end the polling.
                bool paid;
                try { paid = await OnUi(_host.RefreshPaidAsync); }
                catch (Exception) { continue; }
                // Cancellation is checked again after the refresh, because the card may have been
                // closed while the check ran.
                if (!paid || cts.IsCancellationRequested) continue;

                await OnUi(() =>
                {
                    Succeed();
                    return Task.FromResult(true);
                });
                // After success the loop ends; when all sixty checks pass unpaid it just stops and
                // the user can still press "Check payment status".
                return;
            }
        });
    }

    private static Task<bool> OnUi(Func<Task<bool>> work)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application, as when the code runs outside the app, the work runs on the
        // calling thread.
        return dispatcher == null ? work() : dispatcher.InvokeAsync(work).Task.Unwrap();
    }

    private void StopPolling()
    {
        // Cancel ends the loop at its next delay or check; clearing the field makes a second call
        // do nothing.
        _poll?.Cancel();
        _poll = null;
    }

    /// <summary>"Check payment status" (the awaiting page's main button).</summary>
    private async Task CheckOnceAsync()
    {
        IsBusy = true;
        Error = null;
        Status = null;

        try
        {
            if (await _host.RefreshPaidAsync())
            {
                Succeed();
                return;
            }
            Status = "Payment hasn't been confirmed yet. If you've finished "
                     + "checkout, wait a moment and check again.";
        }
        catch (Exception) { Error = "Couldn't check payment status. Please try again."; }
        finally { IsBusy = false; }
    }

    /// <summary>Report the purchase and close the card.</summary>
    private void Succeed()
    {
        // The purchase goes to the comparison visit when there was one, otherwise to the original
        // visit.
        _host.ReportUpsell((_followOn ?? _visit).Purchased());
        Dismiss();
    }

    #endregion
}
