using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <param name="RecoveryToken">
/// Token returned by /forgot-password in place of the sk blob.
/// </param>
/// <param name="RecoveryEphPub">
/// Client's fresh DH pubkey generated for this recovery flow, used as the
/// ephemeral DH input.
/// </param>
public record RecoveryEnvelope(
    [property: JsonPropertyName("recovery_dh_priv")] string RecoveryDhPriv,
    [property: JsonPropertyName("recovery_mlkem_priv")] string RecoveryMlkemPriv,
    [property: JsonPropertyName("recovery_sent_key")] string RecoverySentKey,
    [property: JsonPropertyName("dh_pub")] string DhPub,
    [property: JsonPropertyName("mlkem_pub")] string MlkemPub,
    [property: JsonPropertyName("key_id")] string KeyId,
    [property: JsonPropertyName("recovery_token")] string RecoveryToken,
    [property: JsonPropertyName("recovery_eph_pub")] string? RecoveryEphPub = null);
