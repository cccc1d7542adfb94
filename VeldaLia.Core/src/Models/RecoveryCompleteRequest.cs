using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>
/// Payload sent by the client to <c>/api/v1/auth/recovery/complete</c>.
///
/// Carries the new password with the same secret keys, wrapped anew.
/// </summary>
/// <param name="RecoveryProof">
/// base64 of the HMAC bytes from <c>MailKeys.RecoveryProof</c>.
/// </param>
public record RecoveryCompleteRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("recovery_token")] string RecoveryToken,
    [property: JsonPropertyName("new_password")] string NewPassword,
    [property: JsonPropertyName("key_id")] string KeyId,
    [property: JsonPropertyName("dh_pub")] string DhPub,
    [property: JsonPropertyName("dh_priv")] string DhPriv,
    [property: JsonPropertyName("mlkem_pub")] string MlkemPub,
    [property: JsonPropertyName("mlkem_priv")] string MlkemPriv,
    [property: JsonPropertyName("sent_key")] string SentKey,
    [property: JsonPropertyName("recovery_dh_priv")] string RecoveryDhPriv,
    [property: JsonPropertyName("recovery_mlkem_priv")] string RecoveryMlkemPriv,
    [property: JsonPropertyName("recovery_sent_key")] string RecoverySentKey,
    [property: JsonPropertyName("recovery_proof")] string? RecoveryProof = null);
