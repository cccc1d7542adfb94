/*
 * Wraps one code string, serialized to JSON under the key "code".
 */
using System.Text.Json.Serialization;

namespace VeldaLia.Models;

public record TotpCodeRequest(
    [property: JsonPropertyName("code")] string Code
);
