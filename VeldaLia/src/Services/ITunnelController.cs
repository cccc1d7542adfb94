using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VeldaLia.Core.Ipc;

namespace VeldaLia.Services;

/// <summary>
/// Controls the local tunnel through the service.
/// </summary>
public interface ITunnelController
{
    bool IsRunning { get; }

    bool KillSwitchActive { get; }

    string TunnelAddress { get; }

    /// <summary>
    /// Nullable, so callers must handle the case where no latency value is available.
    /// </summary>
    int? LastHandshakeLatencyMs { get; }

    bool ObfuscationEnabled { get; set; }

    bool TrafficPaddingEnabled { get; set; }

    bool AllowLanAccess { get; set; }

    IReadOnlyList<string> SplitTunnelApps { get; set; }

    bool SplitTunnelAppsEnabled { get; set; }

    string ConnectionId { get; set; }

    string ControlToken { get; set; }

    string SessionEndedReason { get; }

    bool SessionEndedByAnotherDevice { get; }

    /// <summary>
    /// Sets the app list and its enabled flag in one call instead of through the two separate
    /// setters.
    /// </summary>
    Task SetSplitTunnelAppsAsync(IReadOnlyList<string> apps, bool enabled);

    /// <summary>
    /// The event carries no arguments. Handlers read the controller's properties, such as
    /// SessionEndedReason, for details.
    /// </summary>
    event Action TunnelDied;

    Task StartAsync(string wgConfig, string wgEndpoint = null, bool killSwitch = false, string obfuscationEndpoint = null, bool holdKillSwitchOnFailure = false, string obfuscationSni = null);

    /// <summary>
    /// The kill switch is released by default. Pass false to stop the tunnel but leave it in place.
    /// </summary>
    Task StopAsync(bool releaseKillSwitch = true);

    Task CancelConnectAsync();

    Task ArmSwitchGuardAsync(string newServerEndpoint, string obfuscationEndpoint, bool allowLan);

    Task DisableKillSwitch();

    Task MeasureLatencyAsync();

    /// <summary>
    /// May return null, so callers cannot treat the result as an age in seconds.
    /// </summary>
    Task<int?> GetNewestHandshakeAgeSecondsAsync();

    Task RestartObfuscationAsync();

    Task<IpcStatus> GetStatusAsync();
}

/// <summary>
/// Reason the tunnel was most recently classified as down, surfaced to the UI as a banner.
/// </summary>
public enum TunnelAlertKind
{
    /// <summary>Traffic may not be protected.</summary>
    Unprotected,
    /// <summary>The tunnel failed and traffic is blocked by the kill switch.</summary>
    KillSwitchHolding,
    /// <summary>Service refused the connect.</summary>
    ConnectRefused,
    /// <summary>The local session has ended.</summary>
    SessionEnded,
    /// <summary>This client is too old to connect.</summary>
    UpdateRequired,
    /// <summary>A node in use is down.</summary>
    NodeDown
}

/// <summary>
/// Progress of an application update.
/// </summary>
public enum UpdateStage
{
    Idle,
    Downloading,
    Verifying,
    Launching,
    Failed
}

/// <summary>
/// State of the background tunnel service.
/// </summary>
public enum VpnServiceState
{
    Running,
    Stopped,
    NotInstalled,
    Unknown
}
