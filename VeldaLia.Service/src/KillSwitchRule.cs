using System.Net;

namespace VeldaLia.Services;

// One rule of the kill switch's firewall filter.
public record KillSwitchRule(
    KillSwitchAction Action,
    bool V4,
    bool BootTime,
    IPAddress? Ip = null,
    byte PrefixLength = 32,
    string? AppPath = null);
