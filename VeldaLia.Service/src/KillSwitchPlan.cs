/*
 * Holds a kill-switch plan, made of a server address and a rule list, whose summary properties
 * rescan the rules on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace VeldaLia.Services;

public record LanSubnet(IPAddress Network, byte PrefixLength);

public record KillSwitchPlan(IPAddress ServerIp, IReadOnlyList<KillSwitchRule> Rules)
{
    /// <summary>
    /// Needs one Block rule with V4 set and another with it clear; an empty list yields false.
    /// </summary>
    public bool BlocksBothFamilies => Rules.Any(r => r.Action == KillSwitchAction.Block && r.V4) && Rules.Any(r => r.Action == KillSwitchAction.Block && !r.V4);
    /// <summary>
    /// Same two-sided check, applied to PermitDhcp rules.
    /// </summary>
    public bool PermitsDhcpBothFamilies => Rules.Any(r => r.Action == KillSwitchAction.PermitDhcp && r.V4) && Rules.Any(r => r.Action == KillSwitchAction.PermitDhcp && !r.V4);
    public bool PermitsLan => Rules.Any(r => r.Action == KillSwitchAction.PermitLan);
    public bool HasBootTimeBlock => Rules.Any(r => r.Action == KillSwitchAction.Block && r.BootTime);
}
