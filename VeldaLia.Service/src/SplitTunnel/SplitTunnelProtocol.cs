using System.Runtime.Versioning;

namespace VeldaLia.Services.SplitTunnel;

/// <summary>
/// The event and state enums the split tunnel driver reports. These are stable
/// kernel-visible values shared with the driver.
/// </summary>
public enum SplitTunnelEventId : uint
{
    StartSplittingProcess = 0,
    StopSplittingProcess = 1,
    /// <summary>
    /// High bit marks the error events; for example, ErrorStartSplittingProcess is 0x80000001.
    /// </summary>
    ErrorFlag = 0x80000000,
    ErrorStartSplittingProcess = ErrorFlag + 1,
    ErrorStopSplittingProcess = ErrorFlag + 2,
    ErrorMessage = ErrorFlag + 3,
}

[Flags]
public enum SplitTunnelReason
{
    ByInheritance = 0x00000001,
    ByConfig = 0x00000002,
    ProcessArriving = 0x00000004,
    ProcessDeparting = 0x00000008,
}

/// <summary>
/// Numeric values are shared with the driver; EnsureEngagedLocked steps forward through them in
/// order.
/// </summary>
public enum SplitTunnelState
{
    None = 0,
    Started = 1,
    Initialized = 2,
    Ready = 3,
    Engaged = 4,
    Zombie = 5,
}
