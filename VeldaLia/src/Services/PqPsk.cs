using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace VeldaLia.Services;

/// <summary>
/// The post-quantum half of one connect: a fresh ML-KEM-768 key pair whose public key rides in
/// the request as pq_pub, and the WireGuard preshared key taken from the reply.
/// </summary>
/// <remarks>
/// psk_box is base64 of: the ML-KEM-768 ciphertext (1088 bytes) || a 12-byte nonce || the 32-byte
/// PSK under AES-256-GCM || its 16-byte tag. The AES key is HKDF-SHA256 of the KEM's shared secret
/// with the info "veldalia-psk|{connection id}|{client public key}|{server public key}", so a box
/// opens only for the connection and the two WireGuard keys it was sealed for. A reply without a
/// box falls back to its plain preshared_key.
/// </remarks>
public sealed class PqPsk
{
    public enum PSKOrigin
    {
        /// <summary>No PSK has been taken yet.</summary>
        None,
        /// <summary>Unsealed from psk_box with this key pair.</summary>
        Sealed,
        /// <summary>The server's plain preshared_key.</summary>
        Plain
    }

    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int PskBytes = 32;

    private readonly MLKemPrivateKeyParameters _privateKey;

    /// <summary>Base64 of the ML-KEM-768 encapsulation key.</summary>
    public string PublicKey { get; }

    public PSKOrigin LastOrigin { get; private set; }

    private PqPsk(MLKemPrivateKeyParameters privateKey, MLKemPublicKeyParameters publicKey)
    {
        _privateKey = privateKey;
        PublicKey = Convert.ToBase64String(publicKey.GetEncoded());
    }

    public static PqPsk Generate()
    {
        var generator = new MLKemKeyPairGenerator();
        generator.Init(new MLKemKeyGenerationParameters(new SecureRandom(), MLKemParameters.ml_kem_768));
        var pair = generator.GenerateKeyPair();
        return new PqPsk((MLKemPrivateKeyParameters)pair.Private, (MLKemPublicKeyParameters)pair.Public);
    }

    /// <summary>
    /// The PSK for this connection: unsealed from <paramref name="pskBox"/> when the reply has one
    /// (a box that does not open throws CryptographicException), else <paramref name="presharedKey"/>.
    /// </summary>
    public string? Unseal(string? pskBox, string? presharedKey, string connectionId,
        string clientPub, string serverPub)
    {
        if (string.IsNullOrEmpty(pskBox))
        {
            LastOrigin = PSKOrigin.Plain;
            return presharedKey;
        }

        var box = Convert.FromBase64String(pskBox);
        var decapsulator = new MLKemDecapsulator(MLKemParameters.ml_kem_768);
        decapsulator.Init(_privateKey);
        var kemLength = decapsulator.EncapsulationLength;
        if (box.Length != kemLength + NonceBytes + PskBytes + TagBytes)
            throw new CryptographicException("The sealed preshared key has the wrong length.");

        var secret = new byte[decapsulator.SecretLength];
        decapsulator.Decapsulate(box, 0, kemLength, secret, 0, secret.Length);

        var key = BoxKey(secret, connectionId, clientPub, serverPub);
        var nonce = box.AsSpan(kemLength, NonceBytes);
        var sealedPsk = box.AsSpan(kemLength + NonceBytes, PskBytes);
        var tag = box.AsSpan(kemLength + NonceBytes + PskBytes, TagBytes);
        var psk = new byte[PskBytes];
        using (var gcm = new AesGcm(key, TagBytes))
        {
            gcm.Decrypt(nonce, sealedPsk, tag, psk);
        }

        LastOrigin = PSKOrigin.Sealed;
        return Convert.ToBase64String(psk);
    }

    private static byte[] BoxKey(byte[] sharedSecret, string connectionId, string clientPub, string serverPub) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32,
            info: Encoding.UTF8.GetBytes($"veldalia-psk|{connectionId}|{clientPub}|{serverPub}"));
}
