/*
 * Exception for passkey operations; Cancelled is set only by the message-and-flag constructor and
 * stays false with the others.
 */
using System;

namespace VeldaLia.Services;

public class PasskeyException : Exception
{
    public bool Cancelled { get; }

    public PasskeyException() { }
    public PasskeyException(string message) : base(message) { }
    public PasskeyException(string message, Exception innerException) : base(message, innerException) { }
    public PasskeyException(string message, bool cancelled) : base(message) { Cancelled = cancelled; }
}
