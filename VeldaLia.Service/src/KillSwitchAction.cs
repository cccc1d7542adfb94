namespace VeldaLia.Services;

// What one kill-switch filter does; the name is also the WFP filter's description.
public enum KillSwitchAction
{
    Block,
    BlockDns,
    PermitServer,
    PermitLoopback,
    PermitTunnel,
    PermitDhcp,
    PermitLan,
    PermitApp,
    PermitDns
}
