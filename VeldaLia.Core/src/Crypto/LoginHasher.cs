using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace VeldaLia.Crypto;

/// <summary>
/// Computes the login password hash sent as Authorization: Bearer &lt;hex&gt;.
/// Argon2d — CPU+memory hard, salted with Base64(SHA1(email)).
/// </summary>
public static class LoginHasher
{
    public static string ComputeLoginHash(string password, string email)
    {
        // The salt is the 28-character Base64 text of the 20-byte SHA-1, fed in as UTF-8. The
        // email is hashed as given, so differing letter case gives a different salt.
        var salt = Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(email)));

        var argon2 = new Argon2d(Encoding.UTF8.GetBytes(password))
        {
            Salt = Encoding.UTF8.GetBytes(salt),
            DegreeOfParallelism = 1,
            MemorySize = 65536,          // 64 MiB, in KiB
            Iterations = 3,
        };

        var hash = argon2.GetBytes(24);

        if (hash.Length != 24 || hash.All(b => b == 0))
        {
            throw new CryptographicException("Argon2 produced an invalid (empty/zero) login hash.");
        }

        // 24 bytes become 48 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
