/*
 * Checks client rules that need no server, plus one hash-checked update download served by
 * LocalHttp. The rules covered are token generations in TokenStore, the X25519 key pair, unsealing
 * a sealed PSK, reconnect back-off, transfer figures, subscription text, error wording and
 * launch-argument links. Most cases are theories whose rows give worked inputs and the expected
 * result, so a changed rule shows up as one failing row. Seal builds the sealed box the way its
 * summary says the server does, which checks PqPsk against a separate encoder.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using VeldaLia.Models;
using VeldaLia.Services;
using Xunit;

namespace VeldaLia.Tests.Client;

public class ClientRulesTests
{
    [Fact]
    public void TokenStoreGenerationsKeepStaleWorkOut()
    {
        var tokens = new TokenStore();
        // A fresh store already has a generation. A successful save from it moves to a new
        // generation, which marks the start of a signed-in session.
        var before = tokens.SessionGeneration;
        Assert.True(tokens.TrySave(before, "a1", "r1"));
        var signedIn = tokens.SessionGeneration;
        Assert.NotEqual(before, signedIn);

        // A save or clear for the session that was replaced changes nothing.
        Assert.False(tokens.TrySave(before, "stale", "stale"));
        var cleared = false;
        Assert.False(tokens.TryClear(before, () => cleared = true));
        // AdoptAccountEmail with the old generation is ignored as well, so SignedInEmail stays
        // null.
        tokens.AdoptAccountEmail(before, "old@dravetra.me");
        Assert.Equal(new TokenStore.Session(signedIn, "a1", "r1"), tokens.CaptureSession());
        Assert.Null(tokens.SignedInEmail());

        // A refresh stays in the session and keeps the refresh token the server did not rotate.
        Assert.True(tokens.TrySave(signedIn, "a2", null, preserveRefreshTokenIfAbsent: true));
        Assert.Equal(new TokenStore.Session(signedIn, "a2", "r1"), tokens.CaptureSession());

        // Clearing runs the callback and moves the generation on again, so work started in the
        // cleared session is refused too.
        Assert.True(tokens.TryClear(signedIn, () => cleared = true));
        Assert.True(cleared);
        Assert.False(tokens.HasTokens);
        Assert.NotEqual(signedIn, tokens.SessionGeneration);
    }

    [Fact]
    public void TokenStoreKeepsOneWireGuardKeyPair()
    {
        var tokens = new TokenStore();
        // The private key is base64 of a raw X25519 key. Deriving its public key with BouncyCastle
        // must give ActivePublicKey.
        var secret = Convert.FromBase64String(tokens.ActivePrivateKey);
        var expected = new X25519PrivateKeyParameters(secret).GeneratePublicKey().GetEncoded();
        Assert.Equal(Convert.ToBase64String(expected), tokens.ActivePublicKey);
        // Two reads return the same key, so the pair is kept and not regenerated on each read.
        Assert.Equal(tokens.ActivePrivateKey, tokens.ActivePrivateKey);
    }

    /// <summary>What the server does: encapsulate to pq_pub and seal the PSK for this connection.</summary>
    private static string Seal(string pqPub, byte[] psk, string connectionId, string clientPub, string serverPub)
    {
        // ML-KEM-768 encapsulation yields a ciphertext for the holder of the private key, plus a
        // shared secret.
        var encapsulator = new MLKemEncapsulator(MLKemParameters.ml_kem_768);
        encapsulator.Init(new ParametersWithRandom(
            MLKemPublicKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, Convert.FromBase64String(pqPub)),
            new SecureRandom()));
        var kem = new byte[encapsulator.EncapsulationLength];
        var secret = new byte[encapsulator.SecretLength];
        encapsulator.Encapsulate(kem, 0, kem.Length, secret, 0, secret.Length);
        // HKDF-SHA256 turns the shared secret into a 32-byte AES key. The info string binds the
        // key to the connection id and both public keys, so a box opens only for that exact
        // connection.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32,
            info: System.Text.Encoding.UTF8.GetBytes($"veldalia-psk|{connectionId}|{clientPub}|{serverPub}"));
        var nonce = RandomNumberGenerator.GetBytes(12);
        var sealedPsk = new byte[psk.Length];
        var tag = new byte[16];
        // AES-GCM with a 12-byte random nonce and a 16-byte tag.
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, psk, sealedPsk, tag);
        // Box layout is KEM ciphertext, then nonce, then sealed PSK, then tag, base64-encoded as
        // one string.
        return Convert.ToBase64String([.. kem, .. nonce, .. sealedPsk, .. tag]);
    }

    [Fact]
    public void PqPskUnsealsTheBoxSealedForThisConnectionOnly()
    {
        var psk = RandomNumberGenerator.GetBytes(32);
        var pq = PqPsk.Generate();
        var box = Seal(pq.PublicKey, psk, "c-1", "client", "server");

        Assert.Equal(Convert.ToBase64String(psk), pq.Unseal(box, "plain", "c-1", "client", "server"));
        Assert.Equal(PqPsk.PSKOrigin.Sealed, pq.LastOrigin);

        // Another connection id derives another key, so the GCM tag check fails. A different key
        // pair cannot recover the same shared secret.
        Assert.ThrowsAny<CryptographicException>(() => pq.Unseal(box, "plain", "c-2", "client", "server"));
        Assert.ThrowsAny<CryptographicException>(() => PqPsk.Generate().Unseal(box, "plain", "c-1", "client", "server"));

        // With no box, the plain PSK passed in is returned as is, and LastOrigin records that.
        Assert.Equal("plain", pq.Unseal(null, "plain", "c-1", "client", "server"));
        Assert.Equal(PqPsk.PSKOrigin.Plain, pq.LastOrigin);
    }

    /// <summary>
    /// Reconnects only when there is a server and no reason was given. Null and empty count alike;
    /// any reason text stops it.
    /// </summary>
    [Theory]
    [InlineData(null, true, true)]
    [InlineData("", true, true)]
    [InlineData("Signed in on another device", true, false)]
    [InlineData(null, false, false)]
    public void OnlyADroppedTunnelIsReconnected(string? reason, bool hasServer, bool reconnect) =>
        Assert.Equal(reconnect, ReconnectPolicy.ShouldAutoReconnect(reason, hasServer));

    /// <summary>
    /// Row order: attempts so far, kill switch, then the expected next count, give-up, alert and
    /// delay. The delay doubles from one second (0 gives 1, 3 gives 8) and is capped at 30 (5 would
    /// give 32). Without the kill switch, the step to attempt 6 gives up. With it, the policy never
    /// gives up but alerts from attempt 3.
    /// </summary>
    [Theory]
    [InlineData(0, false, 1, false, false, 1)]
    [InlineData(3, false, 4, false, false, 8)]
    [InlineData(5, false, 6, true, false, 30)]
    [InlineData(1, true, 2, false, false, 2)]
    [InlineData(2, true, 3, false, true, 4)]
    [InlineData(40, true, 41, false, true, 30)]
    public void ReconnectStepsBackOffAndOnlyGiveUpWithoutTheKillSwitch(
        int attempts, bool killSwitch, int next, bool giveUp, bool alert, int delaySeconds) =>
        Assert.Equal(new ReconnectPolicy.Step(next, giveUp, alert, TimeSpan.FromSeconds(delaySeconds)),
            ReconnectPolicy.Next(attempts, killSwitch));

    /// <summary>
    /// Speed is the counter difference divided by the seconds. 4,404,019 bytes in 1 s is 4.2 MB/s
    /// at 1,048,576 bytes per MB, and 1,253,376 bytes over 2 s is 612 KB/s. The total is the
    /// current reading, so 1,932,735,283 bytes shows as 1.8 GB. When the counter falls (third row),
    /// the current reading alone counts as the bytes moved, giving 300 B/s.
    /// </summary>
    [Theory]
    [InlineData(1_928_331_264, 1_932_735_283, 1.0, "4.2 MB/s", "1.8 GB")]
    [InlineData(250_404_864, 251_658_240, 2.0, "612 KB/s", "240 MB")]
    [InlineData(251_658_240, 300, 1.0, "300 B/s", "300 B")]
    public void TransferFiguresComeFromTwoCounterReadings(
        long previous, long current, double seconds, string speed, string total) =>
        Assert.Equal((speed, total), TransferStats.Figures(previous, current, seconds));

    /// <summary>
    /// A fixed UTC instant, so the summary dates do not depend on the clock.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Days are offsets from Now. A future date reads as renewing, as ending when cancel-at-end is
    /// set, or as a trial end; a past date reads as ended. past_due wins over any date, and active
    /// with no date gives no summary.
    /// </summary>
    [Theory]
    [InlineData("active", 10, false, "Renews on 11 Jun 2026")]
    [InlineData("active", 10, true, "Ends on 11 Jun 2026")]
    [InlineData("trialing", 3, false, "Trial ends on 4 Jun 2026")]
    [InlineData("active", -2, false, "Ended on 30 May 2026")]
    [InlineData("canceled", null, false, "Subscription ended")]
    [InlineData("past_due", 10, false, "Payment failed. Update your payment method to keep access.")]
    [InlineData("active", null, false, null)]
    public void SubscriptionSummaryTellsWhereItStands(string status, int? days, bool cancelAtEnd, string? summary) =>
        Assert.Equal(summary, SubscriptionManagement.Summary(
            new SubscriptionManagement("vpn", status, days is { } d ? Now.AddDays(d) : null, cancelAtEnd), Now));

    [Fact]
    public void BillingIsShownBeforeTheAccountsSubscription()
    {
        var account = new AccountInfo { Subscription = new AccountSubscription("vpn", "active", Now) };
        var billing = new BillingStatus("pro", "past_due", Now.AddDays(1));

        // Billing status wins over the account's subscription when it is given. An empty
        // BillingStatus falls back to the account, and with neither there is nothing to show.
        Assert.Equal("past_due", SubscriptionManagement.Displayed(account, billing)!.Status);
        Assert.Equal("active", SubscriptionManagement.Displayed(account, new BillingStatus())!.Status);
        Assert.Null(SubscriptionManagement.Displayed(new AccountInfo(), null));
    }

    [Theory]
    [InlineData("offline", ConnectErrors.NoInternet)]
    [InlineData("timeout", "The connection took too long. Try again or choose another location.")]
    [InlineData("502", ConnectErrors.ServerUnreachable)]
    [InlineData("500", ConnectErrors.ServerUnreachable)]
    [InlineData("503", "Down for maintenance")]
    [InlineData("409", "HTTP 409")]
    public void ConnectFailuresReadAsFriendlyText(string failure, string text)
    {
        // Each row becomes an exception: a request failure when offline, a cancellation caused by
        // a timeout, or an ApiException for an HTTP status. 502 and 500 share one text, 503 keeps
        // the server's message, and other statuses keep their HTTP text.
        Exception ex = failure switch
        {
            "offline" => new HttpRequestException("x"),
            "timeout" => new TaskCanceledException("x", new TimeoutException()),
            "503" => new ApiException("Down for maintenance", HttpStatusCode.ServiceUnavailable),
            _ => new ApiException($"HTTP {failure}", (HttpStatusCode)int.Parse(failure)),
        };
        Assert.Equal(text, ConnectErrors.Friendly(ex, offline: failure == "offline"));
    }

    /// <summary>
    /// Links come from the app's URL scheme or from double-dash flags. Case is ignored and a
    /// trailing slash is allowed. Unrelated flags such as --minimized are skipped, and a bare word,
    /// an unknown flag or no arguments give null.
    /// </summary>
    [Theory]
    [InlineData(new[] { "veldalia://connect" }, AppLink.Connect)]
    [InlineData(new[] { "--minimized", "--SETTINGS" }, AppLink.Settings)]
    [InlineData(new[] { "veldalia://disconnect/" }, AppLink.Disconnect)]
    [InlineData(new[] { "--1" }, null)]
    [InlineData(new[] { "Connect" }, null)]
    [InlineData(new string[0], null)]
    public void AppLinksAreReadFromTheLaunchArguments(string[] args, AppLink? link) =>
        Assert.Equal(link, AppLinks.FromArgs(args));

    [Fact]
    public async Task AnUpdateLaunchesOnlyWhenItMatchesItsPublishedHash()
    {
        var installer = RandomNumberGenerator.GetBytes(4096);
        // The hash is lower-case hex SHA-256 of the random installer, which the server serves
        // twice.
        var hash = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
        using var server = new LocalHttp().ReplyBytes(installer).ReplyBytes(installer);
        var updates = new UpdateService(server.BaseUrl);

        // The verified download is disposed at the end of the using block. Its file bytes must
        // equal what was served.
        using (var verified = await updates.DownloadAndVerifyAsync("2.0.0", hash, "1.0.0", null))
            Assert.Equal(installer, File.ReadAllBytes(verified.Path));
        Assert.Equal($"/2.0.0/VeldaLiaSetup-{UpdateService.CurrentArch}.exe", server.Requests.First().Path);

        var stages = new List<UpdateStage>();
        // Hex digest of a different payload, so it cannot match the served installer.
        var wrong = Convert.ToHexString(SHA256.HashData([1, 2, 3]));
        await Assert.ThrowsAnyAsync<CryptographicException>(() => updates.DownloadAndVerifyAsync(
            "2.0.0", wrong, "1.0.0", new SyncProgress(p => stages.Add(p.Stage))));
        // The last reported stage is Failed, and no installer file is left in the update temp
        // folder.
        Assert.Equal(UpdateStage.Failed, stages.Last());
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "VeldaLia-update",
            $"VeldaLiaSetup-2.0.0-{UpdateService.CurrentArch}.exe")));

        // A missing hash, or a version no newer than the current one, is refused before any
        // download. The request count stays at the two made above.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAndVerifyAsync("2.0.0", null, "1.0.0", null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAndVerifyAsync("1.0.0", hash, "1.0.0", null));
        Assert.Equal(2, server.Requests.Count);
    }

    /// <summary>
    /// Calls the callback at once instead of posting it the way Progress&lt;T&gt; can. That way
    /// every stage is already in the list when the await returns.
    /// </summary>
    private sealed class SyncProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }
}
