namespace VeldaLia.Core;

/// <summary>What brought an upsell prompt up.</summary>
public enum UpsellKind
{
    SignIn,
    Settings,
    LockedLocation,
    LockedMultiHop,
    LockedSplitTunnel,
    DeviceReplaced,
    PlusExpiringSoon,
    PublicExitBlocked
}
