using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using VeldaLia.Models;

namespace VeldaLia.Crypto
{
    /// <summary>
    /// Checks the warrant canary's Ed25519 signature over its statement against the operator's
    /// published signing keys, then its freshness.
    /// </summary>
    public static class CanaryVerifier
    {
        /// <summary>
        /// The operator's canary signing keys (base64, 32-byte Ed25519 public keys). A release fills
        /// this list; while it is empty no canary verifies.
        /// </summary>
        public static IReadOnlyList<string> SigningKeys { get; } = Array.Empty<string>();

        public readonly record struct Result(CanaryVerifyStatus Status, string? Reason);

        public static Result Verify(WarrantCanary canary) => Verify(canary, SigningKeys, DateTimeOffset.UtcNow);

        /// <summary>
        /// The key is chosen by the canary's fingerprint (SHA-256 of the key, hex); a canary signed
        /// by any other key is refused.
        /// </summary>
        public static Result Verify(WarrantCanary canary, IReadOnlyList<string> signingKeys, DateTimeOffset now)
        {
            if (string.IsNullOrEmpty(canary.Statement) || string.IsNullOrEmpty(canary.Signature))
                return new(CanaryVerifyStatus.Missing, "The canary has no statement or signature");

            var key = signingKeys.Select(Convert.FromBase64String)
                .FirstOrDefault(k => string.Equals(Convert.ToHexString(SHA256.HashData(k)),
                    canary.Fingerprint, StringComparison.OrdinalIgnoreCase));
            if (key is null)
                return new(CanaryVerifyStatus.InvalidSignature, "Signed by a key this app does not know");

            bool valid;
            try
            {
                var signer = new Ed25519Signer();
                signer.Init(false, new Ed25519PublicKeyParameters(key));
                var statement = Encoding.UTF8.GetBytes(canary.Statement);
                signer.BlockUpdate(statement, 0, statement.Length);
                valid = signer.VerifySignature(Convert.FromBase64String(canary.Signature));
            }
            catch (FormatException)
            {
                valid = false;
            }
            if (!valid)
                return new(CanaryVerifyStatus.InvalidSignature, "The signature does not match the statement");

            if (canary.NextUpdate is { } next && next < now)
                return new(CanaryVerifyStatus.Stale, "Not renewed since " + next);

            return new(CanaryVerifyStatus.Valid, null);
        }
    }
}
