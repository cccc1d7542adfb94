namespace VeldaLia.Models;

/// <summary>The tunnel's state as the client shows it. Disconnected is the default.</summary>
public enum VpnStatus
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Blocked
}
