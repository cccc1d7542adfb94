/*
 * Shows that the handler from PinnedHttp judges certificates by pin, not only by host name and
 * chain result. A fresh self-signed certificate for the expected host, reported with no policy
 * errors, is still refused. ValidatePins is then expected to run without throwing.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VeldaLia.Core.Services;
using Xunit;

namespace VeldaLia.Tests.Core;

public class PinnedHttpTests
{
    [Fact]
    public void HandlerRefusesACertificateItDoesNotPin()
    {
        // A P-256 key and a certificate valid from a day ago to a day ahead, with the host in its
        // SAN, so date and name checks alone would pass.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=api.vpn.example", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("api.vpn.example");
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var handler = PinnedHttp.CreateHandler();

        // Right name and, as far as the platform says, a good chain: no pin, no connection.
        Assert.False(handler.ServerCertificateCustomValidationCallback!(
            new HttpRequestMessage(HttpMethod.Get, "https://api.vpn.example/"), cert, null, SslPolicyErrors.None));
        PinnedHttp.ValidatePins();
    }
}
