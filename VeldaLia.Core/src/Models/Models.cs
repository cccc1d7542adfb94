using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>Sealed mail key set.</summary>
public record SealedMailKeys(
    [property: JsonPropertyName("dh_priv")]    string DhPriv,
    [property: JsonPropertyName("mlkem_priv")] string MlkemPriv,
    [property: JsonPropertyName("sent_key")]   string SentKey,
    [property: JsonPropertyName("dh_pub")]     string DhPub,
    [property: JsonPropertyName("mlkem_pub")]  string MlkemPub,
    [property: JsonPropertyName("key_id")]     string KeyId);

/// <summary>Recovery key bundle.</summary>
public record RecoveryBundle(
    [property: JsonPropertyName("recovery_dh_priv")]    string RecoveryDhPriv,
    [property: JsonPropertyName("recovery_mlkem_priv")] string RecoveryMlkemPriv,
    [property: JsonPropertyName("recovery_sent_key")]   string RecoverySentKey);
