/*
 * Reads a JSON reply giving a status string and whether sessions were revoked.
 */
using System.Text.Json.Serialization;

namespace VeldaLia.Models;

public record RecoveryCompleteResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("sessions_revoked")] bool SessionsRevoked
);
