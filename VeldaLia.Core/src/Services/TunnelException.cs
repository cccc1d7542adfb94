namespace VeldaLia.Services;

/// <summary>A tunnel could not be built, started or reached; the message is shown to the user.</summary>
public class TunnelException : Exception
{
    public TunnelException(string message) : base(message) { }
}
