namespace VeldaLia.Services;

/// <summary>Limits the client applies when the server does not state its own.</summary>
public static class ClientLimits
{
    /// <summary>Passkeys an account may hold until the credentials list reports its limit.</summary>
    public const int PasskeyMaxKeysFallback = 10;
}
