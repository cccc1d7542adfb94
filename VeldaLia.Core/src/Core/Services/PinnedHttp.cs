using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VeldaLia.Services;

namespace VeldaLia.Core.Services;

/// <summary>
/// Builds the TLS-pinned, hostname-locked HTTP handler used for the control-plane calls.
/// </summary>
public static class PinnedHttp
{
    /// <summary>If the compiled-in pins are still placeholder values, TLS pinning can never succeed and
    /// every connect fails with a confusing pin error. Throw early with a clear instruction. A pin made of
    /// a single repeated character (ignoring trailing '=' padding) is treated as a placeholder.</summary>
    public static void ValidatePins()
    {
        // Example: "AAAA=" trims to "AAAA", which has one distinct character, so it counts as a
        // placeholder; a one-character pin is skipped by the length test.
        if (!CertPins.Spki.Any(p => p.Length > 1 && p.TrimEnd('=').Distinct().Count() <= 1))
            return;
        throw new InvalidOperationException(
            "[VeldaLia] SECURITY WARNING: Certificate pins contain placeholder values. Replace them with real SPKI SHA-256 hashes before release. See Core/Pins.cs.");
    }

    /// <summary>
    /// Certificate pinning (see <see cref="CertPins"/>): full chain validation + hostname match + an
    /// SPKI pin that matches EITHER the leaf OR any cert in the chain.
    /// </summary>
    public static HttpClientHandler CreateHandler() => new()
    {
        ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
        {
            if (cert is null) return false;
            // Any chain or name error reported by the platform fails the whole check, whatever the
            // pin result.
            bool chainOk = errors == SslPolicyErrors.None;

            // ── Step 1: EXACT hostname/SAN check against the expected host, BEFORE the SPKI pin. ──
            bool nameOk = false;
            // A certificate that cannot be parsed leaves nameOk false, so the connection is
            // refused.
            try
            {
                using var x509 = new X509Certificate2(cert);
                // SAN DNS entries are tried first; the subject's DNS name is used only when none
                // of them match.
                foreach (var ext in x509.Extensions)
                {
                    if (ext is X509SubjectAlternativeNameExtension san)
                    {
                        foreach (var dns in san.EnumerateDnsNames())
                        {
                            if (HostnameMatches(dns, "api.vpn.example")) { nameOk = true; break; }
                        }
                    }
                    if (nameOk) break;
                }
                if (!nameOk)
                {
                    var cn = x509.GetNameInfo(X509NameType.DnsName, false);
                    if (!string.IsNullOrEmpty(cn) && HostnameMatches(cn, "api.vpn.example")) nameOk = true;
                }
            }
            catch { nameOk = false; }

            // ── Step 2: SPKI pin — leaf OR ANY cert in the chain. ──
            string leafPin = Convert.ToBase64String(
                SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo()));
            bool pinOk = false;
            if (chain is not null)
            {
                foreach (var element in chain.ChainElements)
                {
                    var pin = Convert.ToBase64String(
                        SHA256.HashData(element.Certificate.PublicKey.ExportSubjectPublicKeyInfo()));
                    if (CertPins.Spki.Contains(pin)) { pinOk = true; break; }
                }
            }
            // With a null chain, only the leaf's own pin can satisfy the check.
            if (!pinOk)
                pinOk = CertPins.Spki.Contains(leafPin); // fallback: pinned leaf

            // All three checks must pass; a matching pin alone never overrides a chain or name
            // failure.
            bool accepted = chainOk && nameOk && pinOk;
            if (!accepted)
                Logger.Warn(
                    $"TLS validation failed (chainOk={chainOk} nameOk={nameOk} pinOk={pinOk} leafPin={leafPin})");
            return accepted;
        },
    };

    /// <summary>
    /// Exact DNS-name comparison with a single allowed left-most wildcard (e.g. "*.vpn.example"
    /// matches "api.vpn.example" but never "vpn.example.evil.tld" or a deeper multi-label name).
    /// </summary>
    private static bool HostnameMatches(string certName, string expected)
    {
        if (string.IsNullOrEmpty(certName) || string.IsNullOrEmpty(expected)) return false;
        // Names are compared case-insensitively and without a trailing root dot, so
        // "API.vpn.example." equals "api.vpn.example".
        certName = certName.Trim().TrimEnd('.').ToLowerInvariant();
        expected = expected.Trim().TrimEnd('.').ToLowerInvariant();

        if (certName == expected) return true;

        if (certName.StartsWith("*."))
        {
            var rest = certName[1..]; // ".vpn.example"
            // Wildcard covers exactly one left-most label, preserving the dot after it.
            int dot = expected.IndexOf('.');
            // A dot at index 0, or no dot at all, leaves no left-most label for the wildcard to
            // cover.
            if (dot <= 0) return false;
            string remainder = expected[dot..];
            // Example: "*.vpn.example" gives ".vpn.example", which equals the remainder of
            // "api.vpn.example" but not of "a.b.vpn.example".
            return remainder == rest;
        }

        return false;
    }
}
