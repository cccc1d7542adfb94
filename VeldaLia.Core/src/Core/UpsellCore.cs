/*
 * Decides which upgrade prompt a free user sees, records each dialog's outcome as an analytics
 * event once, and builds the prices and text the dialog shows. UpsellPrompts lets at most one of
 * the sign-in and settings prompts show per instance; the settings prompt needs BeginSettingsCheck
 * before its status fetch and ShowsSettings after it. UpsellVisit turns dialog callbacks into
 * UpsellEvent records that name the prompt's surface. UpsellPrices lays live price strings over
 * built-in amounts, and UpsellCopy formats those prices and the titles and bodies for each
 * UpsellKind.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using VeldaLia.Models;

namespace VeldaLia.Core;

/// <summary>
/// Both flags default to false, and the prompt checks treat a null status as not due.
/// </summary>
public record UpsellStatus(
    [property: JsonPropertyName("settings_prompt_due")] bool SettingsPromptDue = false,
    [property: JsonPropertyName("sign_in_prompt")] bool SignInPrompt = false);

/// <summary>
/// UpsellVisit always passes "windows" explicitly, so the default value here is never relied on by
/// that class.
/// </summary>
public record UpsellEvent(
    [property: JsonPropertyName("surface")] string Surface,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("platform")] string Platform = "windows");

/// <summary>
/// Its Prices map has the shape UpsellPrices.From takes.
/// </summary>
public record PlanPrices([property: JsonPropertyName("prices")] Dictionary<string, string> Prices);

public record UpsellPrompt(UpsellKind Kind, string City = null)
{
    /// <summary>
    /// DeviceReplaced, and any kind not listed, maps to the empty string.
    /// </summary>
    public string Surface => Kind switch
    {
        UpsellKind.SignIn => "sign_in",
        UpsellKind.Settings => "settings",
        UpsellKind.LockedLocation => "locked_location",
        UpsellKind.LockedMultiHop => "locked_multihop",
        UpsellKind.LockedSplitTunnel => "locked_split_tunnel",
        UpsellKind.PlusExpiringSoon => "plus_expiring_soon",
        UpsellKind.PublicExitBlocked => "public_exit_blocked",
        _ => "",
    };

    /// <summary>
    /// DeviceReplaced is the one kind with no reported surface, which matches its empty Surface.
    /// </summary>
    public bool Reports => Kind != UpsellKind.DeviceReplaced;

    public bool ShowsComparison => Kind == UpsellKind.SignIn;

    /// <summary>
    /// Settings, DeviceReplaced and PublicExitBlocked go somewhere other than straight to a purchase.
    /// </summary>
    public bool BuysDirectly => Kind is not (UpsellKind.Settings or UpsellKind.DeviceReplaced or UpsellKind.PublicExitBlocked);

    /// <summary>
    /// The fixed kinds share one instance each, while LockedLocation builds a new one per city;
    /// records compare by value, so two prompts for the same city are equal.
    /// </summary>
    public static readonly UpsellPrompt SignIn = new(UpsellKind.SignIn);
    public static readonly UpsellPrompt Settings = new(UpsellKind.Settings);
    public static UpsellPrompt LockedLocation(string city) => new(UpsellKind.LockedLocation, city);
    public static readonly UpsellPrompt LockedMultiHop = new(UpsellKind.LockedMultiHop);
    public static readonly UpsellPrompt LockedSplitTunnel = new(UpsellKind.LockedSplitTunnel);

    public static readonly UpsellPrompt DeviceReplaced = new(UpsellKind.DeviceReplaced);
}

public class UpsellPrompts
{
    /// <summary>
    /// Holds the session noted at sign-in until TakeSignIn consumes it, or until sign-out drops it.
    /// </summary>
    private long? _pendingSignIn;
    private bool _settingsAsking;

    public bool SignInShown { get; private set; }

    public bool SettingsShown { get; private set; }

    public void NoteSignIn(long session) => _pendingSignIn = session;

    public void NoteSignOut() => _pendingSignIn = null;

    /// <summary>
    /// The pending session is cleared whether or not it matches, so a stale one is used up. After
    /// NoteSignIn(5), TakeSignIn(6) returns false and a later TakeSignIn(5) also returns false.
    /// </summary>
    public bool TakeSignIn(long session)
    {
        long? taken = _pendingSignIn;
        if (taken is null)
        {
            return false;
        }
        _pendingSignIn = null;
        return taken == session;
    }

    /// <summary>
    /// Shows at most once per instance, and never after the settings prompt has shown. The
    /// assignment sets the flag and returns true in one step.
    /// </summary>
    public bool ShowsSignIn(bool isFreeTier, UpsellStatus status, bool busy)
    {
        if (!isFreeTier || status?.SignInPrompt != true || busy || SignInShown || SettingsShown)
        {
            return false;
        }
        return SignInShown = true;
    }

    /// <summary>Taken before the fetch rather than after: once this lets the one call out, a second signal computing the same answer mid-flight gets declined instead of asking twice.</summary>
    public bool BeginSettingsCheck(bool isFreeTier)
    {
        if (!isFreeTier || SettingsShown || SignInShown || _settingsAsking)
        {
            return false;
        }
        return _settingsAsking = true;
    }

    /// <summary>
    /// The in-flight flag is cleared before any check, so a status that is not due, or a busy
    /// caller, lets a later BeginSettingsCheck start another fetch, until the prompt has actually
    /// shown.
    /// </summary>
    public bool ShowsSettings(UpsellStatus status, bool busy)
    {
        _settingsAsking = false;
        if (status?.SettingsPromptDue != true || SettingsShown || busy)
        {
            return false;
        }
        return SettingsShown = true;
    }
}

/// <summary>Turns a dialog's outcomes into the event they produce, once each.</summary>
public class UpsellVisit
{
    /// <summary>
    /// The surface is fixed at construction, so every event from this visit names the same prompt.
    /// </summary>
    private string _surface;
    /// <summary>
    /// _answered is shared by decline, upgrade tap, hand-off and purchase, so the first of these
    /// silences the rest.
    /// </summary>
    private bool _shown, _answered, _purchased;

    /// <summary>
    /// A follow-on visit reports nothing through Report, but Purchased still reports.
    /// </summary>
    public UpsellVisit(string surface, bool isFollowOn = false)
    {
        _surface = surface;
        IsFollowOn = isFollowOn;
    }

    public bool IsFollowOn { get; }

    /// <summary>
    /// Each returns null once its flag is set. For example, Declined after UpgradeTapped yields
    /// null.
    /// </summary>
    public UpsellEvent Appeared() => Report(ref _shown, "shown");
    public UpsellEvent Declined() => Report(ref _answered, "not_now");
    public UpsellEvent UpgradeTapped() => Report(ref _answered, "upgrade_tapped");

    /// <summary>Handing off is not dismissing: the dismiss that follows has to stay quiet.</summary>
    public void HandedOff() => _answered = true;

    /// <returns>Null past the first.</returns>
    /// <remarks>Marks the visit answered too.</remarks>
    public UpsellEvent Purchased()
    {
        if (_purchased)
        {
            return null;
        }
        _purchased = _answered = true;
        return new UpsellEvent(_surface, "purchased", "windows");
    }

    /// <summary>
    /// The flag is set before the event is built, so a second call for the same flag returns null.
    /// </summary>
    private UpsellEvent Report(ref bool done, string action)
    {
        if (IsFollowOn || done)
        {
            return null;
        }
        done = true;
        return new UpsellEvent(_surface, action, "windows");
    }
}

/// <summary>What the sheet draws.</summary>
public record UpsellPrices(
    string Yearly, string Monthly, string YearlyPerMonth,
    int? SavePercent, string PlusYearly)
{
    /// <summary>The fallback prices.</summary>
    public static readonly Dictionary<string, string> BuiltIn =
        new Dictionary<string, string>
        {
            ["bundle_yearly"] = "99.00",
            ["bundle_monthly"] = "9.99",
            ["vpn_standalone_yearly"] = "79.00",
            ["vpn_standalone_monthly"] = "7.99",
        };

    /// <param name="live">Whatever /api/pricing answered with. Any subset: a key left out keeps the built-in, and a value that is not a positive amount keeps it too.</param>
    public static UpsellPrices From(IReadOnlyDictionary<string, string> live)
    {
        // The copy keeps BuiltIn untouched. A live key that BuiltIn lacks is still added, but
        // nothing below reads it.
        Dictionary<string, string> table = new(BuiltIn);
        foreach ((string name, string value) in live ?? new Dictionary<string, string>())
        {
            if (Amount(value) != null)
            {
                table[name] = value;
            }
        }

        // Value always exists here, because the built-in amounts are positive and only positive
        // live amounts replace them.
        decimal yearly = Amount(table["bundle_yearly"]).Value;
        decimal monthly = Amount(table["bundle_monthly"]).Value;
        // With the built-in table, this gives "$99", "$9.99", "$8.25" per month (99 / 12), a save
        // of 17 and "$79" for the standalone plan.
        return new UpsellPrices(
            Usd(yearly),
            Usd(monthly),
            Usd(yearly / 12),
            SavePercentOf(yearly, monthly),
            Amount(table["vpn_standalone_yearly"]) is { } standalone ? Usd(standalone) : null);
    }

    /// <returns>The amount, or null when it is not a positive number.</returns>
    public static decimal? Amount(string text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) && amount > 0
            ? amount
            : null;

    /// <returns>Null when the yearly plan is not actually cheaper.</returns>
    public static int? SavePercentOf(decimal yearly, decimal monthly)
    {
        // For 99.00 and 9.99, twelve months cost 119.88, and (119.88 − 99) / 119.88 × 100 = 17.4
        // floors to 17.
        decimal twelveMonths = monthly * 12;
        if (yearly <= 0 || yearly >= twelveMonths)
        {
            return null;
        }
        int saved = (int)Math.Floor((twelveMonths - yearly) / twelveMonths * 100);
        // A tiny saving floors to zero and gives null. For 119.00 against 9.99, the saving is
        // 0.73% and floors to 0.
        return saved > 0 ? saved : null;
    }

    public static string Usd(decimal amount)
    {
        // Whole amounts drop the cents and others keep two places: 99.00 gives "$99", 8.325 rounds
        // to "$8.33", and 1234.5 gives "$1,234.50".
        decimal cents = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        return "$" + cents.ToString(cents == decimal.Truncate(cents) ? "#,0" : "#,0.00", CultureInfo.InvariantCulture);
    }
}

public static class UpsellCopy
{
    public const string SettingsBody =
        "Every VPN location, 5 devices at once, Multi-Hop and split tunneling. " +
        "And Dravetra Mail with 500 GB, in the same plan.";

    public const string LockedFeatureBody =
        "Dravetra Pro adds Multi-Hop, split tunneling and every location, plus Dravetra Mail with 500 GB.";

    public const string PlusExpiringBody =
        "Keep the VPN running past its end date, and add Dravetra Mail with 500 GB, with Dravetra Pro.";

    public const string PublicExitBlockedBody =
        "Free connects through our free servers only. Dravetra Pro opens this exit and every other location.";

    public const string LockedTitle = "With Dravetra Pro";
    public const string LockedRowNote = "Dravetra Pro";

    public const string DeviceReplacedBody =
        "Free works on one device at a time. Upgrade to Dravetra Pro to use up to 5 devices at once.";

    public const string ConnectHere = "Connect this PC instead";

    /// <returns>The free cities, first occurrence per city, compared case-insensitively.</returns>
    public static List<string> FreeCities(IEnumerable<ServerInfo> servers)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // Names are trimmed, and empties are skipped before they reach the set. " Amsterdam"
        // followed by "amsterdam" keeps only "Amsterdam".
        return servers.Where(s => s.Free).Select(s => s.City.Trim())
                      .Where(c => c.Length > 0 && seen.Add(c)).ToList();
    }

    /// <returns>"Amsterdam and Frankfurt", "A, B and C", or null when there are none.</returns>
    public static string List(IReadOnlyList<string> items) => items.Count switch
    {
        0 => null,
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1],
    };

    /// <summary>
    /// LockedSplitTunnel, and any other unlisted kind, falls to the default title.
    /// </summary>
    public static string Title(UpsellPrompt prompt) => prompt.Kind switch
    {
        UpsellKind.SignIn => "You're on VeldaLia Free",
        UpsellKind.Settings => "Get more with Dravetra Pro",
        UpsellKind.LockedLocation => $"Connect to {prompt.City} with Dravetra Pro",
        UpsellKind.LockedMultiHop => "Multi-Hop comes with Dravetra Pro",
        UpsellKind.DeviceReplaced => "VeldaLia Free moved to another device",
        UpsellKind.PlusExpiringSoon => "Your VPN Plus ends soon",
        UpsellKind.PublicExitBlocked => "This exit is for Dravetra Pro",
        _ => "Split tunneling comes with Dravetra Pro",
    };

    /// <param name="freeCities">The free cities to name; with none, the text says "our free servers".</param>
    public static string Body(UpsellPrompt prompt, IReadOnlyList<string> freeCities)
    {
        // List gives null for no cities, and that null selects the "free servers" wording in both
        // branches below.
        string cities = List(freeCities);
        return prompt.Kind switch
        {
            UpsellKind.SignIn =>
                $"Connect free {(cities != null ? "in " + cities : "on our free servers")}, on one device. " +
                "Dravetra Pro gives you the whole VPN and Dravetra Mail in one plan.",
            UpsellKind.Settings => SettingsBody,
            UpsellKind.DeviceReplaced => DeviceReplacedBody,
            UpsellKind.PlusExpiringSoon => PlusExpiringBody,
            UpsellKind.PublicExitBlocked => PublicExitBlockedBody,
            UpsellKind.LockedLocation =>
                "Dravetra Pro opens every location and adds Dravetra Mail with 500 GB. " +
                (cities != null ? $"{cities} {(freeCities.Count == 1 ? "stays" : "stay")} free."
                                : "Our free servers stay free."),
            _ => LockedFeatureBody,
        };
    }

    /// <returns>Rows of label, free and pro.</returns>
    public static List<(string Label, string Free, string Pro)> ComparisonRows(int freeLocations)
    {
        // The Locations row appears only when the count is positive. The other three rows always
        // follow in a fixed order.
        List<(string Label, string Free, string Pro)> rows = new();
        if (freeLocations > 0)
        {
            rows.Add(("Locations", freeLocations.ToString(CultureInfo.InvariantCulture), "All"));
        }
        rows.Add(("Devices at once", "1", "5"));
        rows.Add(("Multi-Hop and split tunneling", "No", "Yes"));
        rows.Add(("Dravetra Mail with 500 GB", "No", "Yes"));
        return rows;
    }

    /// <summary>
    /// With the built-in prices, this reads "$8.25 a month. Save 17%.", and the second sentence is
    /// dropped when SavePercent is null.
    /// </summary>
    public static string YearlySub(UpsellPrices p) =>
        $"{p.YearlyPerMonth} a month." + (p.SavePercent is { } saved ? $" Save {saved}%." : "");

    public static string PriceLine(UpsellPrices p) => $"{p.YearlyPerMonth} a month, billed {p.Yearly} a year.";

    /// <summary>
    /// The yearly flag picks both the amount and the period word, so they can't disagree.
    /// </summary>
    public static string Renewal(UpsellPrices p, bool yearly) =>
        $"Renews at {(yearly ? p.Yearly : p.Monthly)} a {(yearly ? "year" : "month")} until you cancel.";

    /// <summary>
    /// Returns null only when PlusYearly is null. From always fills it, because the built-in
    /// standalone amount is positive.
    /// </summary>
    public static string PlusLink(UpsellPrices p) =>
        p.PlusYearly is { } price ? $"VPN Plus is {price} a year" : null;
}
