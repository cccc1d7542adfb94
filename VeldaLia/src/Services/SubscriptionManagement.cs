using System;
using System.Globalization;
using VeldaLia.Models;

namespace VeldaLia.Services;

/// <summary>
/// The subscription as Settings shows and manages it: billing's answer where it has one, else the
/// subscription the account reports.
/// </summary>
public sealed record SubscriptionManagement(
    string? Plan, string? Status, DateTime? CurrentPeriodEnd, bool CancelAtPeriodEnd)
{
    public static SubscriptionManagement For(AccountSubscription? subscription, BillingStatus? billing) =>
        billing?.Status is not null
            ? new(billing.Plan ?? subscription?.Plan, billing.Status, billing.CurrentPeriodEnd, billing.CancelAtPeriodEnd)
            : new(subscription?.Plan ?? billing?.Plan, subscription?.Status,
                subscription?.CurrentPeriodEnd, subscription?.CancelAtPeriodEnd ?? false);

    /// <summary>The subscription to show, or null when neither source reports one.</summary>
    public static SubscriptionManagement? Displayed(AccountInfo? account, BillingStatus? billing)
    {
        var shown = For(account?.Subscription, billing);
        return shown.Status is null && shown.CurrentPeriodEnd is null ? null : shown;
    }

    /// <summary>
    /// One line on where the subscription stands at <paramref name="utcNow"/>; null when there is
    /// nothing to say.
    /// </summary>
    public static string? Summary(SubscriptionManagement shown, DateTime utcNow)
    {
        var end = shown.CurrentPeriodEnd;
        var date = end?.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        var ended = end is { } e && e <= utcNow;
        return shown.Status switch
        {
            "past_due" or "unpaid" => "Payment failed. Update your payment method to keep access.",
            "canceled" or "cancelled" or "incomplete_expired" =>
                date is null ? "Subscription ended" : (ended ? "Ended on " : "Ends on ") + date,
            _ when date is null => null,
            _ when ended => "Ended on " + date,
            _ when shown.CancelAtPeriodEnd => "Ends on " + date,
            "trialing" => "Trial ends on " + date,
            _ => "Renews on " + date,
        };
    }
}
