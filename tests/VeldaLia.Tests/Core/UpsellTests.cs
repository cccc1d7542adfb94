/*
 * Checks the upgrade prompts. UpsellPrompts decides when the sign-in or settings prompt may show.
 * UpsellVisit turns one prompt's lifecycle into events, each reported at most once. UpsellPrices,
 * UpsellCopy and UpsellPrompt produce prices and wording. The UpsellPrompts tests depend on call
 * order, because each Note, Take, Shows and Begin call changes the gates the next call sees.
 */
using VeldaLia.Core;
using VeldaLia.Models;
using Xunit;

namespace VeldaLia.Tests.Core;

public class UpsellTests
{
    /// <summary>
    /// Status with both prompts due, shared by the gate tests.
    /// </summary>
    private static readonly UpsellStatus Due = new(SettingsPromptDue: true, SignInPrompt: true);

    [Fact]
    public void PromptsShowOncePerRunAndExcludeEachOther()
    {
        var prompts = new UpsellPrompts();
        // The sign-in mark belongs to generation 2. Taking it with generation 1 clears it without
        // a yes, so the later take with 2 finds nothing either.
        prompts.NoteSignIn(2);
        Assert.False(prompts.TakeSignIn(1));   // a stale session's mark is consumed without answering
        Assert.False(prompts.TakeSignIn(2));
        prompts.NoteSignIn(3);
        Assert.True(prompts.TakeSignIn(3));

        // No prompt while busy, then one showing per run. Once the sign-in prompt has shown, the
        // settings check cannot begin.
        Assert.False(prompts.ShowsSignIn(isFreeTier: true, Due, busy: true));
        Assert.True(prompts.ShowsSignIn(isFreeTier: true, Due, busy: false));
        Assert.False(prompts.ShowsSignIn(isFreeTier: true, Due, busy: false));
        Assert.False(prompts.BeginSettingsCheck(isFreeTier: true));
    }

    [Fact]
    public void SettingsCheckGateIsReleasedByADeclinedAnswer()
    {
        var prompts = new UpsellPrompts();
        Assert.True(prompts.BeginSettingsCheck(isFreeTier: true));
        Assert.False(prompts.BeginSettingsCheck(isFreeTier: true));
        // A null status releases the held gate and shows nothing, so the next Begin succeeds.
        Assert.False(prompts.ShowsSettings(null!, busy: false));

        Assert.True(prompts.BeginSettingsCheck(isFreeTier: true));
        Assert.True(prompts.ShowsSettings(Due, busy: false));
        // After the settings prompt shows, neither it nor the sign-in prompt can show again this
        // run.
        Assert.False(prompts.BeginSettingsCheck(isFreeTier: true));
        Assert.False(prompts.ShowsSignIn(isFreeTier: true, Due, busy: false));
    }

    [Fact]
    public void VisitReportsEachOutcomeOnce()
    {
        var visit = new UpsellVisit("settings");
        Assert.Equal(new UpsellEvent("settings", "shown"), visit.Appeared());
        // Each outcome is reported once. After an upgrade tap, a decline reports nothing, and a
        // second purchase reports nothing.
        Assert.Null(visit.Appeared());
        Assert.Equal("upgrade_tapped", visit.UpgradeTapped()!.Action);
        Assert.Null(visit.Declined());
        Assert.Equal("purchased", visit.Purchased()!.Action);
        Assert.Null(visit.Purchased());

        // A follow-on visit reports neither appearance nor decline, but still reports a purchase.
        var followOn = new UpsellVisit("locked_multihop", isFollowOn: true);
        Assert.Null(followOn.Appeared());
        Assert.Null(followOn.Declined());
        Assert.Equal(new UpsellEvent("locked_multihop", "purchased"), followOn.Purchased());
    }

    [Fact]
    public void PricesTakeValidLiveAmountsOverTheBuiltIn()
    {
        // The live yearly 90 is valid and replaces the built-in yearly price. The live monthly
        // "free" is not a number, so the built-in $9.99 stays. The monthly equivalent is 90 / 12 =
        // $7.50, and the saving is 1 - 7.50 / 9.99 = 24.9%, shown as 24.
        var prices = UpsellPrices.From(new Dictionary<string, string> { ["bundle_yearly"] = "90", ["bundle_monthly"] = "free" });

        Assert.Equal(new UpsellPrices("$90", "$9.99", "$7.50", 24, "$79"), prices);
        Assert.Equal("$7.50 a month. Save 24%.", UpsellCopy.YearlySub(prices));
        // A yearly 120 is 10 a month, no cheaper than a monthly 10, so there is no saving to show.
        Assert.Null(UpsellPrices.SavePercentOf(120, 10));
        // Amounts get a thousands separator and two decimals, so 1299.495 becomes $1,299.50.
        Assert.Equal("$1,299.50", UpsellPrices.Usd(1299.495m));
    }

    [Theory]
    [InlineData(UpsellKind.LockedLocation, "locked_location", true, true, "Connect to Paris with Dravetra Pro")]
    [InlineData(UpsellKind.DeviceReplaced, "", false, false, "VeldaLia Free moved to another device")]
    [InlineData(UpsellKind.PlusExpiringSoon, "plus_expiring_soon", true, true, "Your VPN Plus ends soon")]
    [InlineData(UpsellKind.PublicExitBlocked, "public_exit_blocked", true, false, "This exit is for Dravetra Pro")]
    public void EachKindHasItsSurfaceAndTitle(UpsellKind kind, string surface, bool reports, bool buys, string title)
    {
        // The location name appears in the title where the kind uses one. DeviceReplaced has an
        // empty surface and reports nothing.
        var prompt = new UpsellPrompt(kind, "Paris");

        Assert.Equal((surface, reports, buys, title), (prompt.Surface, prompt.Reports, prompt.BuysDirectly, UpsellCopy.Title(prompt)));
    }

    [Fact]
    public void BodyNamesTheFreeCities()
    {
        // Only free servers count. Names are trimmed, and repeats that differ only by case are
        // dropped, keeping the first spelling and the input order.
        ServerInfo Server(string city, bool free) => new("id", "NL", city, 0, 0, false, false, true) { Free = free };
        var cities = UpsellCopy.FreeCities([Server(" Amsterdam ", true), Server("amsterdam", true), Server("Oslo", false), Server("Frankfurt", true)]);

        Assert.Equal(["Amsterdam", "Frankfurt"], cities);
        // The locked-location body ends by naming the free cities. The sign-in body, given none,
        // starts with generic free-server text.
        Assert.EndsWith("Amsterdam and Frankfurt stay free.", UpsellCopy.Body(UpsellPrompt.LockedLocation("Paris"), cities));
        Assert.StartsWith("Connect free on our free servers,", UpsellCopy.Body(UpsellPrompt.SignIn, []));
    }
}
