namespace VeldaLia.Services;

/// <summary>
/// Options for split tunneling via WireGuard AllowedIPs.
/// Mode "exclude": all traffic goes through the tunnel EXCEPT the listed CIDRs.
/// Mode "include": only the listed CIDRs go through the tunnel.
/// </summary>
public class SplitTunnelOptions
{
    /// <summary>
    /// True if split tunneling is enabled. If false, exclude/includes are ignored.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// "exclude" = everything goes through the tunnel EXCEPT the listed IPs.
    /// "include" = ONLY the listed IPs go through the tunnel.
    /// </summary>
    public string Mode { get; init; } = "exclude";

    /// <summary>
    /// Liste de CIDRs (e.g. "10.0.0.0/8", "192.168.1.0/24").
    /// </summary>
    public List<string> Routes { get; init; } = new();
}
