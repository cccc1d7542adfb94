namespace VeldaLia.Core;

/// <summary>
/// When the stealth relay gives up on a silent node. After the idle interval without a frame a
/// probe is sent; no answer within the response timeout fails the relay closed, unless the wait
/// came back so late that the machine was asleep, which earns one more probe.
/// </summary>
public static class StealthFailClosedPolicy
{
    public static TimeSpan TransportProbeIdleInterval { get; } = TimeSpan.FromSeconds(30);

    public static TimeSpan TransportProbeResponseTimeout { get; } = TimeSpan.FromSeconds(10);

    /// <summary>A timer this late means the process was suspended, not that the node went quiet.</summary>
    public static TimeSpan WakeLateness { get; } = TimeSpan.FromSeconds(15);

    public static bool AllowsTransportProbeWakeGrace(TimeSpan lateness, bool graceAlreadyUsed) =>
        !graceAlreadyUsed && lateness >= WakeLateness;
}
