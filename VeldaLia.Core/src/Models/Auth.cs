using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>
/// POST /auth/login and /auth/login/2fa: either the session's tokens, or a second-factor step
/// (Requires2fa with a temp token and the offered methods, read as a delete challenge reads them).
/// </summary>
public record LoginResponse : DeleteChallenge
{
    [JsonPropertyName("access_token")] public string? AccessToken { get; init; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; init; }
    [JsonPropertyName("temp_token")] public string? TempToken { get; init; }
}

/// <summary>A session's tokens (register, passkey sign-in, refresh).</summary>
public record TokenPair(
    [property: JsonPropertyName("access_token")] string? AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken);

/// <summary>The second sign-in step: the temp token from the first and the code.</summary>
public record Login2FARequest(
    [property: JsonPropertyName("temp_token")] string TempToken,
    [property: JsonPropertyName("code")] string Code);

/// <summary>The recovery address, its emailed code and the server's recovery reference.</summary>
public record RecoveryProof(string Email, string Code, string? Reference);

/// <summary>An error body. Code "recovery_required" comes with the RecoveryRef to quote.</summary>
public record ApiError(
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("code")] string? Code = null,
    [property: JsonPropertyName("recovery_ref")] string? RecoveryRef = null);
