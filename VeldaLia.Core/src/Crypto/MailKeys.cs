using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Konscious.Security.Cryptography;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace VeldaLia.Crypto;

/// <summary>
/// Dravetra's client-side identity keys for end-to-end mail.
/// </summary>
/// <remarks>
/// <para>
/// Identity: an X25519 key pair plus an ML-KEM-1024 key pair. The pair is
/// authenticated by <c>keyId</c> – SHA-256 (legacy rows: 20 bytes of
/// SHA-1) over the public halves, so a substituted key fails the check.
/// </para>
/// <para>
/// Seal: every private part is AES-GCM-wrapped under a key stretched with
/// Argon2d from the account password (salted from the email) and, for
/// recovery, under a key derived from the recovery phrase's entropy.
/// Reset without the recovery phrase loses the keys.
/// </para>
/// <para>
/// Wire format: Argon2d with t=3, m=65536 KiB, p=1; AES-GCM with a 12-byte
/// IV and a 16-byte tag, wrapped output base64 as IV||ciphertext||tag.
/// </para>
/// </remarks>
public static class MailKeys
{
    private const int GcmIvBytes = 12;
    private const int GcmTagBytes = 16;
    private const int EntropyBytes = 16; // 128 bits -> a 12-word recovery phrase
    private const int MnemonicWords = 12;
    private const int MlkemPublicKeyBytes = 1_568;
    private const int MlkemPrivateKeyBytes = 3_168;
    private const int MlkemPolyBytes = 1_536; // byteEncode12 body: 4 polys x 384 bytes
    private const int MlkemQ = 3_329;

    // X25519 keys and the self key are 32 bytes.
    private const int X25519KeyBytes = 32;
    private const int SentKeyBytes = 32;
    private const int KeyIdBytes = 32;

    // keyId widened from 20 (SHA-1) to 32 (SHA-256). Older rows keep the
    // old length and stay readable.
    private const int LegacyKeyIdBytes = 20;

    // BIP39 English wordlist, one word per line.
    private const string WordlistResource = "VeldaLia.Core.Crypto.bip39_english.txt";

    /// <summary>
    /// Generate every secret an account needs: the X25519 identity, an
    /// ML-KEM-1024 identity, and a recovery entropy run.
    /// </summary>
    /// <param name="email">Account email, the salt for the vault key.</param>
    /// <param name="password">Account password, the passphrase stretching the vault key.</param>
    /// <param name="random">Entropy source; a fresh <see cref="SecureRandom"/> when omitted.</param>
    /// <returns>The encodings to upload and the recovery mnemonic to show the user once.</returns>
    public static Generated Generate(string email, string password, SecureRandom? random = null)
    {
        random ??= new SecureRandom();

        var vaultKey = VaultKey(email, password);

        var dhPrivate = new X25519PrivateKeyParameters(random);
        var dhSk = dhPrivate.GetEncoded();
        var dhPk = dhPrivate.GeneratePublicKey().GetEncoded();

        var generator = new MLKemKeyPairGenerator();
        generator.Init(new MLKemKeyGenerationParameters(random, MLKemParameters.ml_kem_1024));
        var kemPair = generator.GenerateKeyPair();
        var kemPk = ((MLKemPublicKeyParameters)kemPair.Public).GetEncoded();
        var kemSk = ((MLKemPrivateKeyParameters)kemPair.Private).GetEncoded();

        // The checks after loading compare against these exact lengths, so a size mismatch is
        // stopped here, before anything is wrapped.
        if (kemPk.Length != MlkemPublicKeyBytes || kemSk.Length != MlkemPrivateKeyBytes)
        {
            throw new CryptographicException(
                $"ML-KEM-1024 encoding mismatch: public={kemPk.Length} private={kemSk.Length}");
        }

        // The self key, wrapped as `sentKey`.
        var selfKey = new byte[SentKeyBytes];
        random.NextBytes(selfKey);

        var entropy = new byte[EntropyBytes];
        random.NextBytes(entropy);
        var recoveryKey = RecoveryKey(entropy);

        // The key id hashes dhPk followed by kemPk with SHA-256, the 32-byte form
        // StoredKeyIdMatches expects.
        var keyId = Convert.ToBase64String(Sha256(Concat(dhPk, kemPk)));

        // The same private bytes are wrapped twice, under the vault key and under the recovery
        // key, each with its own random IV.
        return new Generated(
            KeyId: keyId,
            DhPub: Convert.ToBase64String(dhPk),
            DhPriv: Wrap(vaultKey, dhSk, random),
            MlkemPub: Convert.ToBase64String(kemPk),
            MlkemPriv: Wrap(vaultKey, kemSk, random),
            SentKey: Wrap(vaultKey, selfKey, random),
            RecoveryDhPriv: Wrap(recoveryKey, dhSk, random),
            RecoveryMlkemPriv: Wrap(recoveryKey, kemSk, random),
            RecoverySentKey: Wrap(recoveryKey, selfKey, random),
            Mnemonic: Mnemonic(entropy));
    }

    /// <summary>
    /// Issue a fresh recovery phrase: unseal the keys with the vault key,
    /// check the key set, and wrap every private part under the new
    /// recovery key.
    /// </summary>
    /// <param name="email">Account email, the salt for the vault key.</param>
    /// <param name="password">Account password.</param>
    /// <param name="sealedKeys">The keys as stored, wrapped under the vault key.</param>
    /// <param name="random">Entropy source; a fresh <see cref="SecureRandom"/> when omitted.</param>
    /// <returns>The re-wrapped private parts and the new mnemonic to show once.</returns>
    public static RegeneratedRecovery RegenerateRecovery(string email, string password, Sealed sealedKeys, SecureRandom? random = null)
    {
        random ??= new SecureRandom();

        var vaultKey = VaultKey(email, password);
        var dhSk = Unwrap(vaultKey, sealedKeys.DhPriv);
        var kemSk = Unwrap(vaultKey, sealedKeys.MlkemPriv);
        var selfKey = Unwrap(vaultKey, sealedKeys.SentKey);
        // The keys are checked before they are re-wrapped, so a set that fails the check never
        // gets a recovery copy.
        CheckKeySet(dhSk, kemSk, selfKey, sealedKeys);

        var entropy = new byte[EntropyBytes];
        random.NextBytes(entropy);
        var recoveryKey = RecoveryKey(entropy);

        // Only recovery-wrapped values are returned; the vault-wrapped values stay as stored.
        return new RegeneratedRecovery(
            RecoveryDhPriv: Wrap(recoveryKey, dhSk, random),
            RecoveryMlkemPriv: Wrap(recoveryKey, kemSk, random),
            RecoverySentKey: Wrap(recoveryKey, selfKey, random),
            Mnemonic: Mnemonic(entropy));
    }

    /// <summary>
    /// Recover the identity with the recovery phrase: unseal the keys with
    /// the recovery key, check the key set, and wrap them under the vault
    /// key for the new password and again under the recovery key.
    /// </summary>
    /// <param name="email">Account email, the salt for the vault key.</param>
    /// <param name="newPassword">The new account password.</param>
    /// <param name="mnemonic">The 12-word recovery phrase.</param>
    /// <param name="sealedKeys">The keys as stored, wrapped under the recovery key.</param>
    /// <param name="ephPub">The nonce's ephemeral public key, if any.</param>
    /// <param name="token">The token text the proof covers.</param>
    /// <param name="random">Entropy source; a fresh <see cref="SecureRandom"/> when omitted.</param>
    /// <returns>The re-wrapped keys and, with an ephemeral key and a token, the recovery proof.</returns>
    public static Recovered Recover(string email, string newPassword, IReadOnlyList<string> mnemonic, Sealed sealedKeys, byte[]? ephPub = null, string token = "", SecureRandom? random = null)
    {
        random ??= new SecureRandom();

        // A phrase with an unknown word or a bad checksum throws here, before any decryption is
        // tried.
        var recoveryKey = RecoveryKey(EntropyFromMnemonic(mnemonic));
        var dhSk = Unwrap(recoveryKey, sealedKeys.DhPriv);
        var kemSk = Unwrap(recoveryKey, sealedKeys.MlkemPriv);
        var selfKey = Unwrap(recoveryKey, sealedKeys.SentKey);
        // Successful unwrapping only proves the recovery key; this check also ties the unwrapped
        // keys to the stored public parts and key id.
        CheckKeySet(dhSk, kemSk, selfKey, sealedKeys);

        var vaultKey = VaultKey(email, newPassword);
        // A proof is made only when both an ephemeral key and a non-empty token are given;
        // otherwise Proof is null.
        var proof = ephPub is null || token.Length == 0
            ? null
            : Convert.ToBase64String(RecoveryProof(dhSk, ephPub, token));

        // The recovery-wrapped values are re-sealed under the same recovery key with fresh IVs, so
        // the old phrase keeps working.
        return new Recovered(
            DhPriv: Wrap(vaultKey, dhSk, random),
            MlkemPriv: Wrap(vaultKey, kemSk, random),
            SentKey: Wrap(vaultKey, selfKey, random),
            RecoveryDhPriv: Wrap(recoveryKey, dhSk, random),
            RecoveryMlkemPriv: Wrap(recoveryKey, kemSk, random),
            RecoverySentKey: Wrap(recoveryKey, selfKey, random),
            Proof: proof);
    }

    /// <summary>
    /// The recovery proof: X25519 shared secret through an HKDF(SHA-256)
    /// salted "dravetra-recovery" with info "recovery-proof", then
    /// HMAC-SHA256 over the token text's UTF-8 bytes.
    /// </summary>
    public static byte[] RecoveryProof(byte[] dhPriv, byte[] ephPub, string token)
    {
        var agreement = new X25519Agreement();
        agreement.Init(new X25519PrivateKeyParameters(dhPriv, 0));
        var shared = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(new X25519PublicKeyParameters(ephPub, 0), shared, 0);

        var proofKey = new byte[32];
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        // The info "recovery-proof" differs from RecoveryKey's "recovery-key", so the proof key
        // and the wrapping key differ even with the same salt.
        hkdf.Init(new HkdfParameters(shared, Encoding.UTF8.GetBytes("dravetra-recovery"),
            Encoding.UTF8.GetBytes("recovery-proof")));
        hkdf.GenerateBytes(proofKey, 0, proofKey.Length);

        using var hmac = new HMACSHA256(proofKey);
        // The HMAC covers the token's UTF-8 bytes, so the verifier must encode the same text
        // identically.
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(token));
    }

    /// <summary>
    /// The recovery entropy a mnemonic spells, checked against the wordlist
    /// and the checksum: four bits of SHA-256 appended to the phrase, last
    /// word included.
    /// </summary>
    public static byte[] EntropyFromMnemonic(IReadOnlyList<string> mnemonic)
    {
        // Exactly 12 words are required; any other count throws before the wordlist is loaded.
        if (mnemonic.Count != MnemonicWords)
        {
            throw new ArgumentException("expected 12 words", nameof(mnemonic));
        }

        var words = Wordlist();
        // The index keeps the last position of a word if the list repeats it. Ordinal comparison
        // means lookup depends on the lower-casing done below.
        var index = new Dictionary<string, int>(words.Count, StringComparer.Ordinal);
        for (var i = 0; i < words.Count; i++)
        {
            index[words[i]] = i;
        }

        var bits = new StringBuilder(MnemonicWords * 11);
        foreach (var word in mnemonic)
        {
            // Words are trimmed and lower-cased before lookup, so " Abandon" matches the same
            // entry as "abandon".
            if (!index.TryGetValue(word.Trim().ToLowerInvariant(), out var value))
            {
                throw new ArgumentException($"recovery phrase contains a word outside the wordlist", nameof(mnemonic));
            }
            // Each word contributes exactly 11 bits. Index 5 becomes "00000000101", and 12 words
            // give 132 bits.
            bits.Append(Convert.ToString(value, 2).PadLeft(11, '0'));
        }

        // 12 words = 128 bits of entropy + a 4-bit checksum = 132 bits.
        var entropy = new byte[EntropyBytes];
        for (var i = 0; i < EntropyBytes; i++)
        {
            // Only the first 128 of the 132 bits become entropy; bits 128..131 are the checksum
            // read next.
            entropy[i] = Convert.ToByte(bits.ToString(i * 8, 8), 2);
        }
        var checksum = bits.ToString(EntropyBytes * 8, 4);
        // The checksum is the top 4 bits of the first SHA-256 byte. A first byte of 0xA7 gives
        // 0xA, written "1010".
        var expected = Convert.ToString(Sha256(entropy)[0] >> 4, 2).PadLeft(4, '0');
        if (checksum != expected)
        {
            throw new ArgumentException("recovery phrase checksum does not match", nameof(mnemonic));
        }

        return entropy;
    }

    /// <summary>The vault key: Argon2d over the password, salted from the email.</summary>
    public static byte[] VaultKey(string email, string password)
    {
        // Salt: base64 SHA-1 of "vault" + email.
        var salt = Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes("vault" + email)));
        // Iterations, memory, parallelism, salt text and output length all feed the vault key.
        // Changing any of them makes every stored DhPriv, MlkemPriv and SentKey fail to unwrap.
        using var argon = new Argon2d(Encoding.UTF8.GetBytes(password))
        {
            Salt = Encoding.UTF8.GetBytes(salt),
            Iterations = 3,
            MemorySize = 65_536, // KiB = 64 MiB
            DegreeOfParallelism = 1
        };
        // 32 bytes gives an AES-256 key for Wrap.
        return argon.GetBytes(32);
    }

    /// <summary>
    /// The AES key the entropy seals: HKDF-SHA256 salted "dravetra-recovery"
    /// with info "recovery-key".
    /// </summary>
    public static byte[] RecoveryKey(byte[] entropy)
    {
        var okm = new byte[32];
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        // The salt and info strings are part of the derivation; changing either orphans every
        // recovery-wrapped value.
        hkdf.Init(new HkdfParameters(entropy, Encoding.UTF8.GetBytes("dravetra-recovery"),
            Encoding.UTF8.GetBytes("recovery-key")));
        hkdf.GenerateBytes(okm, 0, okm.Length);
        return okm;
    }

    /// <summary>
    /// BIP39 mnemonic (12 English words) for 128 bits of entropy:
    /// SHA-256 checksum appended, 11 bits per word.
    /// </summary>
    public static IReadOnlyList<string> Mnemonic(byte[] entropy)
    {
        // Only 16 bytes are accepted, because the 12-word split below assumes exactly 132 bits.
        if (entropy.Length != EntropyBytes)
        {
            throw new ArgumentException($"expected {EntropyBytes} bytes of entropy", nameof(entropy));
        }

        var words = Wordlist();
        var bits = new StringBuilder();
        foreach (var b in entropy)
        {
            bits.Append(Convert.ToString(b, 2).PadLeft(8, '0'));
        }
        // This must produce the same 4 bits EntropyFromMnemonic checks, or a freshly issued phrase
        // would fail to recover.
        bits.Append(Convert.ToString(Sha256(entropy)[0] >> 4, 2).PadLeft(4, '0'));

        var phrase = new List<string>(MnemonicWords);
        for (var i = 0; i < MnemonicWords; i++)
        {
            // Word i takes bits i*11 .. i*11+10. The last word holds the final 7 entropy bits and
            // the 4 checksum bits.
            phrase.Add(words[Convert.ToInt32(bits.ToString(i * 11, 11), 2)]);
        }
        return phrase;
    }

    private static string Wrap(byte[] key, byte[] plaintext, SecureRandom random)
    {
        var iv = new byte[GcmIvBytes];
        random.NextBytes(iv);

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[GcmTagBytes];
        // The tag size given here must match GcmTagBytes, or values wrapped earlier stop
        // decrypting.
        using var gcm = new AesGcm(key, GcmTagBytes);
        gcm.Encrypt(iv, plaintext, ciphertext, tag);

        // The layout is IV || ciphertext || tag, and Unwrap slices it in that same order.
        return Convert.ToBase64String(Concat(iv, ciphertext, tag));
    }

    private static byte[] Unwrap(byte[] key, string wrapped)
    {
        var blob = Convert.FromBase64String(wrapped);
        // A blob must be longer than 12 + 16 = 28 bytes, so the smallest accepted one carries one
        // byte of ciphertext.
        if (blob.Length <= GcmIvBytes + GcmTagBytes)
        {
            throw new CryptographicException("wrapped value is too short to hold an IV and tag");
        }

        var iv = blob[..GcmIvBytes];
        var tag = blob[^GcmTagBytes..];
        var ciphertext = blob[GcmIvBytes..^GcmTagBytes];

        var plaintext = new byte[ciphertext.Length];
        using var gcm = new AesGcm(key, GcmTagBytes);
        // A wrong key or an altered blob fails the tag check and throws here, before any key-set
        // check runs. This is how a wrong password or phrase surfaces.
        gcm.Decrypt(iv, ciphertext, tag, plaintext);
        return plaintext;
    }

    public static IReadOnlyList<string> Wordlist()
    {
        // The resource name must match the embedded file's manifest name, or every mnemonic call
        // throws.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(WordlistResource)
            ?? throw new InvalidOperationException(
                $"{WordlistResource} missing from the assembly");
        using var source = new StreamReader(stream, Encoding.UTF8);

        var words = new List<string>(2048);
        for (var line = source.ReadLine(); line is not null; line = source.ReadLine())
        {
            // Blank lines are skipped, so positions count only non-empty words; an extra word
            // shifts every index after it.
            var word = line.Trim();
            if (word.Length > 0)
            {
                words.Add(word);
            }
        }
        return words;
    }

    private static byte[] Sha256(byte[] data) => SHA256.HashData(data);

    private static byte[] Concat(params byte[][] parts)
    {
        // The output length is the sum of the inputs; the parts are copied in argument order.
        var joined = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, joined, offset, part.Length);
            offset += part.Length;
        }
        return joined;
    }

    /// <summary>The fresh account keys: public encodings and wrapped privates.</summary>
    /// <param name="KeyId">base64 SHA-256, authenticates the public key set.</param>
    /// <param name="DhPub">X25519 public key, base64.</param>
    /// <param name="DhPriv">X25519 private key, wrapped under the vault key (base64 IV||ct||tag).</param>
    /// <param name="MlkemPub">ML-KEM-1024 encapsulation key, base64.</param>
    /// <param name="MlkemPriv">ML-KEM-1024 private key, wrapped under the vault key (base64 IV||ct||tag).</param>
    /// <param name="SentKey">Self key, wrapped under the vault key (base64 IV||ct||tag).</param>
    /// <param name="RecoveryDhPriv">DhPriv wrapped under the recovery key.</param>
    /// <param name="RecoveryMlkemPriv">MlkemPriv wrapped under the recovery key.</param>
    /// <param name="RecoverySentKey">SentKey wrapped under the recovery key.</param>
    /// <param name="Mnemonic">The 12-word recovery phrase, shown once.</param>
    /// <remarks>Sent as is to POST /account/keys/initialize; the phrase never leaves the machine.</remarks>
    public sealed record Generated(
        [property: JsonPropertyName("key_id")] string KeyId,
        [property: JsonPropertyName("dh_pub")] string DhPub,
        [property: JsonPropertyName("dh_priv")] string DhPriv,
        [property: JsonPropertyName("mlkem_pub")] string MlkemPub,
        [property: JsonPropertyName("mlkem_priv")] string MlkemPriv,
        [property: JsonPropertyName("sent_key")] string SentKey,
        [property: JsonPropertyName("recovery_dh_priv")] string RecoveryDhPriv,
        [property: JsonPropertyName("recovery_mlkem_priv")] string RecoveryMlkemPriv,
        [property: JsonPropertyName("recovery_sent_key")] string RecoverySentKey,
        [property: JsonIgnore] IReadOnlyList<string> Mnemonic);

    /// <summary>The stored account keys: wrapped private parts and public encodings.</summary>
    /// <param name="DhPriv">Wrapped X25519 private key (base64 IV||ct||tag).</param>
    /// <param name="MlkemPriv">Wrapped ML-KEM-1024 private key (base64 IV||ct||tag).</param>
    /// <param name="SentKey">Wrapped self key (base64 IV||ct||tag).</param>
    /// <param name="DhPub">X25519 public key, base64.</param>
    /// <param name="MlkemPub">ML-KEM-1024 encapsulation key, base64.</param>
    /// <param name="KeyId">base64 SHA-256, authenticates the public key set.</param>
    public sealed record Sealed(
        string DhPriv,
        string MlkemPriv,
        string SentKey,
        string DhPub,
        string MlkemPub,
        string KeyId);

    /// <summary>The private keys wrapped under a fresh recovery phrase.</summary>
    /// <param name="RecoveryDhPriv">X25519 private key wrapped under the new recovery key.</param>
    /// <param name="RecoveryMlkemPriv">ML-KEM-1024 private key wrapped under the new recovery key.</param>
    /// <param name="RecoverySentKey">Self key wrapped under the new recovery key.</param>
    /// <param name="Mnemonic">The new 12-word recovery phrase, shown once.</param>
    public sealed record RegeneratedRecovery(
        string RecoveryDhPriv,
        string RecoveryMlkemPriv,
        string RecoverySentKey,
        IReadOnlyList<string> Mnemonic);

    /// <summary>The identity unsealed and re-wrapped under the new password.</summary>
    /// <param name="DhPriv">X25519 private key re-wrapped under the new vault key.</param>
    /// <param name="MlkemPriv">ML-KEM-1024 private key re-wrapped under the new vault key.</param>
    /// <param name="SentKey">Self key re-wrapped under the new vault key.</param>
    /// <param name="RecoveryDhPriv">X25519 private key re-wrapped under the mnemonic key.</param>
    /// <param name="RecoveryMlkemPriv">ML-KEM-1024 private key re-wrapped under the mnemonic key.</param>
    /// <param name="RecoverySentKey">Self key re-wrapped under the mnemonic key.</param>
    /// <param name="Proof">base64 recovery proof, when an ephemeral key and a token were given.</param>
    public sealed record Recovered(
        string DhPriv,
        string MlkemPriv,
        string SentKey,
        string RecoveryDhPriv,
        string RecoveryMlkemPriv,
        string RecoverySentKey,
        string? Proof);

    /// <summary>
    /// The key-set check: the X25519 private key must be the one behind the
    /// public half, the ML-KEM private key must embed the published
    /// encapsulation key, the self key must differ from the X25519 private
    /// key, and the key id must hash the public set – a substituted public
    /// key fails here.
    /// </summary>
    internal static void CheckKeySet(byte[] xSk, byte[] kemDk, byte[] selfKey, Sealed publicParts)
    {
        // Every public part is decoded before any comparison, so a malformed base64 field surfaces
        // as IntegrityException and not as FormatException.
        var pub = DecodePublic(publicParts.DhPub);
        var kemEk = DecodePublic(publicParts.MlkemPub);
        var keyId = DecodePublic(publicParts.KeyId);
        if (pub.Length != X25519KeyBytes || !IsEncapsulationKey(kemEk))
        {
            throw new IntegrityException();
        }

        // The private key is accepted only if it regenerates the published 32-byte public key; the
        // comparison runs in fixed time.
        if (xSk.Length != X25519KeyBytes || !FixedTimeEquals(X25519Public(xSk), pub))
        {
            throw new IntegrityException();
        }

        // The embedded copy is what encapsulation uses.
        var embeddedEk = EmbeddedEncapsulationKey(kemDk);
        if (embeddedEk is null || !FixedTimeEquals(embeddedEk, kemEk))
        {
            throw new IntegrityException();
        }

        // The self key must not equal the X25519 private key.
        if (selfKey.Length != SentKeyBytes || FixedTimeEquals(selfKey, xSk))
        {
            throw new IntegrityException();
        }

        // The key id covers DhPub followed by MlkemPub, 32 + 1568 = 1600 bytes, in the same order
        // Generate hashes them; swapping the order changes every id.
        if (!StoredKeyIdMatches(keyId, Concat(pub, kemEk)))
        {
            throw new IntegrityException();
        }
    }

    /// <summary>
    /// A null value decodes as empty and then fails the length checks in CheckKeySet.
    /// </summary>
    private static byte[] DecodePublic(string? value)
    {
        try
        {
            return Convert.FromBase64String(value ?? "");
        }
        catch (FormatException)
        {
            throw new IntegrityException();
        }
    }

    private static byte[] X25519Public(byte[] xSk) =>
        new X25519PrivateKeyParameters(xSk, 0).GeneratePublicKey().GetEncoded();

    /// <summary>
    /// ML-KEM encapsulation-key validation: the length and the per-coefficient
    /// bound (each packed 12-bit value < q = 3329 over each 384-byte polynomial).
    /// </summary>
    private static bool IsEncapsulationKey(byte[] ek)
    {
        if (ek.Length != MlkemPublicKeyBytes)
        {
            return false;
        }
        // 1536 bytes are read as 512 three-byte groups, each packing two 12-bit coefficients, 1024
        // in all. The last 32 bytes of the 1568-byte key are not coefficients and are not
        // range-checked.
        for (var off = 0; off < MlkemPolyBytes; off += 3)
        {
            // With bytes 0xFF 0xFF 0xFF both values are 4095, at or above q = 3329, so the key is
            // rejected.
            var d1 = ek[off] | ((ek[off + 1] & 0x0F) << 8);
            var d2 = (ek[off + 1] >> 4) | (ek[off + 2] << 4);
            if (d1 >= MlkemQ || d2 >= MlkemQ)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// ML-KEM-1024 private key = dkPKE || ek || H(ek) || z. The encapsulation
    /// key at bytes 1536..3104 must hash (SHA3-256) to the copy at 3104..3136
    /// and pass the encapsulation-key check.
    /// </summary>
    private static byte[]? EmbeddedEncapsulationKey(byte[] dk)
    {
        if (dk.Length != MlkemPrivateKeyBytes)
        {
            return null;
        }

        // For a 3168-byte key this slices bytes 1536..3104, the 1568-byte embedded key, and
        // 3104..3136, its stored 32-byte hash; the last 32 bytes are left unread.
        var embedded = dk[MlkemPolyBytes..^64];
        var stored = dk[^64..^32];
        // A private key whose embedded key was altered without its hash fails here and returns
        // null, which the caller turns into IntegrityException.
        if (!FixedTimeEquals(Digest(new Sha3Digest(256), embedded), stored))
        {
            return null;
        }
        return IsEncapsulationKey(embedded) ? embedded : null;
    }

    /// <summary>
    /// SHA-256 for rows from the current client, SHA-1 for a legacy 20-byte
    /// keyId; any other length fails integrity.
    /// </summary>
    private static bool StoredKeyIdMatches(byte[] stored, byte[] publicKeys) => stored.Length switch
    {
        LegacyKeyIdBytes => FixedTimeEquals(stored, Digest(new Sha1Digest(), publicKeys)),
        KeyIdBytes => FixedTimeEquals(stored, Digest(new Sha256Digest(), publicKeys)),
        _ => false,
    };

    private static byte[] Digest(Org.BouncyCastle.Crypto.IDigest digest, byte[] data)
    {
        digest.BlockUpdate(data, 0, data.Length);
        var hash = new byte[digest.GetDigestSize()];
        digest.DoFinal(hash, 0);
        return hash;
    }

    private static bool FixedTimeEquals(byte[] a, byte[] b) =>
        CryptographicOperations.FixedTimeEquals(a, b);

    /// <summary>
    /// The integrity check failed: a public part does not decode, the private
    /// key is not the one behind the published public half, or the key id does
    /// not hash the public set.
    /// </summary>
    public sealed class IntegrityException() : CryptographicException(
        "The account keys failed an integrity check.");
}
