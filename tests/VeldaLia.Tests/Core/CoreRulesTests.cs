/*
 * Checks core rules that do no I/O: API models read snake_case replies with default JsonSerializer
 * options, log text is scrubbed of machine identifiers, the account page address carries the
 * email, and the stealth relay gets a wake grace.
 */
using System.Text.Json;
using VeldaLia.Core;
using VeldaLia.Models;
using VeldaLia.Services;
using Xunit;

namespace VeldaLia.Tests.Core;

public class CoreRulesTests
{
    [Fact]
    public void ApiRepliesReadWithDefaultOptions()
    {
        var login = JsonSerializer.Deserialize<LoginResponse>(
            "{\"requires_2fa\":true,\"temp_token\":\"t\",\"mfa_methods\":[\"webauthn\"]}")!;
        var error = JsonSerializer.Deserialize<ApiError>(
            "{\"error\":\"Verify your recovery email\",\"code\":\"recovery_required\",\"recovery_ref\":\"r1\"}")!;

        // webauthn in mfa_methods sets HasPasskey while HasTotp stays false. A reply that requires
        // 2FA carries no access token.
        Assert.Equal((true, "t", true, false, null), (login.Requires2fa, login.TempToken, login.HasPasskey, login.HasTotp, login.AccessToken));
        Assert.Equal(new ApiError("Verify your recovery email", "recovery_required", "r1"), error);
    }

    [Fact]
    public void ScrubRedactsMachineIdentifiers()
    {
        var text = $"[ana.b@dravetra.me] {Environment.MachineName} (00-1A-2b-3C-4d-5E)";

        var scrubbed = Logger.Scrub(text);

        Assert.StartsWith("[<email>] ", scrubbed);
        Assert.EndsWith(" (<mac>)", scrubbed);
        // A machine name shorter than three characters need not be replaced, so only longer names
        // are checked.
        Assert.True(Environment.MachineName.Length < 3 || scrubbed.Contains("<machine>"));
    }

    /// <summary>
    /// The email is trimmed and percent-encoded, including + and @. A blank email gives the page
    /// with no query.
    /// </summary>
    [Theory]
    [InlineData(" a+b@x.me ", "https://app.vpnservice.example/account?email=a%2Bb%40x.me")]
    [InlineData("  ", "https://app.vpnservice.example/account")]
    public void AccountPageCarriesTheEmail(string email, string url) => Assert.Equal(url, AccountPage.For(email));

    /// <summary>
    /// The grace needs a lateness of at least 15 seconds and is granted only while it has not been
    /// used.
    /// </summary>
    [Theory]
    [InlineData(15, false, true)]
    [InlineData(14, false, false)]
    [InlineData(60, true, false)]
    public void StealthRelayGetsOneWakeGrace(int lateSeconds, bool used, bool grace) =>
        Assert.Equal(grace, StealthFailClosedPolicy.AllowsTransportProbeWakeGrace(TimeSpan.FromSeconds(lateSeconds), used));
}
