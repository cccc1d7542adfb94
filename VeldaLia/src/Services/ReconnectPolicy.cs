using System;

namespace VeldaLia.Services;

/// <summary>
/// When a dropped tunnel is reconnected on its own, and how the attempts are spaced.
/// </summary>
public static class ReconnectPolicy
{
    /// <summary>Without the kill switch, traffic flows unprotected, so retrying stops here.</summary>
    public const int MaxAttempts = 5;

    /// <summary>With the kill switch, attempts go on; from this one the user is told traffic is held.</summary>
    public const int AlertFromAttempt = 3;

    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    public readonly record struct Step(int Attempts, bool GiveUp, bool Alert, TimeSpan Delay);

    /// <summary>
    /// A session the service ended for a reason (refused, expired, taken by another device) is not
    /// renegotiated; a tunnel that only dropped is, when there is a server to return to.
    /// </summary>
    public static bool ShouldAutoReconnect(string? sessionEndedReason, bool hasServer) =>
        hasServer && string.IsNullOrEmpty(sessionEndedReason);

    /// <summary>
    /// The step after <paramref name="attempts"/> tries: the delays double from 1 s up to 30 s.
    /// </summary>
    public static Step Next(int attempts, bool killSwitch)
    {
        var next = attempts + 1;
        var delay = TimeSpan.FromSeconds(Math.Pow(2, Math.Min(next - 1, 5)));
        if (delay > MaxDelay) delay = MaxDelay;
        return new Step(
            Attempts: next,
            GiveUp: !killSwitch && next > MaxAttempts,
            Alert: killSwitch && next >= AlertFromAttempt,
            Delay: delay);
    }
}
