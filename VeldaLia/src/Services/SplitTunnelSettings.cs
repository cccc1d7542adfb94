namespace VeldaLia.Services;

/// <summary>The split-tunnel mode values the settings and the service share.</summary>
public static class SplitTunnelSettings
{
    /// <summary>
    /// The mode chosen apps work in: everything goes through the tunnel except what is listed,
    /// the service's own default.
    /// </summary>
    public const string ModeExclude = "exclude";
}
