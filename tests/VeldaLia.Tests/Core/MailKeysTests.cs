/*
 * Checks MailKeys key generation, recovery and recovery phrases, and the login hash from
 * LoginHasher. Keys are generated under a password together with a 12-word phrase. Recover opens
 * the recovery-sealed copy with the phrase and reseals it under a new password, and
 * RegenerateRecovery then shows which password opens the set. Phrase tests use fixed entropy with
 * known word lists, and the login hash is recomputed separately with BouncyCastle's Argon2.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using VeldaLia.Crypto;
using Xunit;

namespace VeldaLia.Tests.Core;

public class MailKeysTests
{
    private const string Email = "ana@dravetra.me";

    /// <summary>
    /// Pairs the recovery-sealed private keys with the public keys and key id, which is the set the
    /// phrase is meant to open.
    /// </summary>
    private static MailKeys.Sealed UnderRecovery(MailKeys.Generated g) =>
        new(g.RecoveryDhPriv, g.RecoveryMlkemPriv, g.RecoverySentKey, g.DhPub, g.MlkemPub, g.KeyId);

    [Fact]
    public void GeneratedKeysUnsealWithThePhraseAndThenWithTheNewPassword()
    {
        var generated = MailKeys.Generate(Email, "old password");
        Assert.Equal(12, generated.Mnemonic.Count);

        var recovered = MailKeys.Recover(Email, "new password", generated.Mnemonic, UnderRecovery(generated));
        // The re-sealed set opens under the new password (RegenerateRecovery unseals and checks it).
        var underVault = new MailKeys.Sealed(recovered.DhPriv, recovered.MlkemPriv, recovered.SentKey,
            generated.DhPub, generated.MlkemPub, generated.KeyId);
        Assert.Equal(12, MailKeys.RegenerateRecovery(Email, "new password", underVault).Mnemonic.Count);
        Assert.ThrowsAny<CryptographicException>(() => MailKeys.RegenerateRecovery(Email, "old password", underVault));

        // Uploaded as the key bundle: the nine fields, never the phrase.
        var json = JsonSerializer.Serialize(generated);
        Assert.Contains("\"recovery_sent_key\":", json);
        Assert.DoesNotContain("nemonic", json);
        Assert.DoesNotContain(generated.Mnemonic[0] + "\"", json);
    }

    [Fact]
    public void SubstitutedPublicKeyFailsTheIntegrityCheck()
    {
        var generated = MailKeys.Generate(Email, "pw");
        var other = MailKeys.Generate(Email, "pw");

        // Only the DH public key is swapped for another set's. Recover must notice it no longer
        // matches the sealed keys and throw IntegrityException.
        Assert.Throws<MailKeys.IntegrityException>(() => MailKeys.Recover(Email, "pw", generated.Mnemonic,
            UnderRecovery(generated) with { DhPub = other.DhPub }));
    }

    /// <summary>
    /// 16 bytes of entropy give 12 words: 128 bits plus a 4-bit checksum, split into 11-bit word
    /// indexes. Reading back also accepts upper-case words.
    /// </summary>
    [Theory]
    [InlineData("00000000000000000000000000000000", "abandon abandon abandon abandon abandon abandon abandon abandon abandon abandon abandon about")]
    [InlineData("7f7f7f7f7f7f7f7f7f7f7f7f7f7f7f7f", "legal winner thank year wave sausage worth useful legal winner thank yellow")]
    public void RecoveryPhraseRoundTrips(string hex, string phrase)
    {
        var entropy = Convert.FromHexString(hex);

        Assert.Equal(phrase, string.Join(' ', MailKeys.Mnemonic(entropy)));
        Assert.Equal(entropy, MailKeys.EntropyFromMnemonic(phrase.ToUpperInvariant().Split(' ')));
    }

    /// <summary>
    /// A right word count with a wrong checksum, an unknown word, and too few words all throw
    /// ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("abandon abandon abandon abandon abandon abandon abandon abandon abandon abandon abandon abandon")] // checksum
    [InlineData("abandon abandon abandon abandon abandon abandon abandon abandon abandon abandon abandon zzzz")] // word
    [InlineData("abandon about")] // count
    public void BadPhrasesAreRefused(string phrase) =>
        Assert.Throws<ArgumentException>(() => MailKeys.EntropyFromMnemonic(phrase.Split(' ')));

    [Fact]
    public void LoginHashIsArgon2dOverTheEmailSalt()
    {
        var hash = LoginHasher.ComputeLoginHash("correct horse", Email);

        // The salt is the base64 text of SHA-1 over the UTF-8 email, used as UTF-8 bytes. The hash
        // is Argon2d version 1.3 with 3 passes, 64 MiB, one lane and a 24-byte output, compared as
        // lower-case hex.
        var salt = Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(Email)));
        var argon = new Argon2BytesGenerator();
        argon.Init(new Argon2Parameters.Builder(Argon2Parameters.Argon2d).WithVersion(Argon2Parameters.Version13)
            .WithIterations(3).WithMemoryAsKB(65536).WithParallelism(1).WithSalt(Encoding.UTF8.GetBytes(salt)).Build());
        var expected = new byte[24];
        argon.GenerateBytes(Encoding.UTF8.GetBytes("correct horse"), expected);

        Assert.Equal(Convert.ToHexString(expected).ToLowerInvariant(), hash);
        // The email enters the salt unchanged, so a differently cased email gives a different
        // hash.
        Assert.NotEqual(hash, LoginHasher.ComputeLoginHash("correct horse", Email.ToUpperInvariant()));
    }
}
