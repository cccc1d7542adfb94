namespace VeldaLia.Core;

/// <summary>
/// SHA-256 hashes (base64) of the SubjectPublicKeyInfo of the API's certificates, checked by
/// PinnedHttp. A release fills this list; while it is empty every https call to the API fails
/// closed.
/// </summary>
public static class CertPins
{
    public static IReadOnlyList<string> Spki { get; } = Array.Empty<string>();
}
