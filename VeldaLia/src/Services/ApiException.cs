using System;
using System.Net;

namespace VeldaLia.Services;

/// <summary>
/// A non-success reply from the API, with the server's error text as the message and, when the
/// body named them, its error code and recovery reference.
/// </summary>
public class ApiException : Exception
{
    /// <summary>The code the server sends when these credentials need a recovery proof first.</summary>
    private const string RecoveryRequiredCode = "recovery_required";

    public HttpStatusCode StatusCode { get; }
    public string? Code { get; }
    public string? RecoveryRef { get; }

    public bool IsRecoveryRequired => Code == RecoveryRequiredCode;

    public ApiException(string message, HttpStatusCode statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public ApiException(string message, HttpStatusCode statusCode, string? code, string? recoveryRef)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
        RecoveryRef = recoveryRef;
    }
}
