/*
 * Holds a JSON-read two-factor requirement and method list, and derives a flag for each method
 * from that list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace VeldaLia.Models;

public record DeleteChallenge(
    [property: JsonPropertyName("requires_2fa")] bool Requires2fa = false,
    [property: JsonPropertyName("mfa_methods")] IReadOnlyList<string>? MfaMethods = null)
{
    public bool HasPasskey => MfaMethods?.Contains("webauthn") ?? false;
    /// <summary>
    /// A null or empty method list counts as TOTP available, while the passkey flag then reads
    /// false.
    /// </summary>
    public bool HasTotp => MfaMethods == null || MfaMethods.Count == 0 || MfaMethods.Contains("totp");
}
