/*
 * Drives ApiClient against a LocalHttp server whose replies are queued in order. Each test checks
 * what the client returned or threw, and also the requests the server recorded. SignedIn saves an
 * access and refresh token pair under the store's current generation, so the first call already
 * carries a bearer token. The cases cover a refresh after a 401, sign-out when that refresh is
 * refused, one retry on a 429, error bodies turned into ApiException, and a heartbeat call that
 * hands refusals back instead of throwing.
 */
using System.Net;
using VeldaLia.Core;
using VeldaLia.Services;
using Xunit;

namespace VeldaLia.Tests.Client;

public class ApiClientTests
{
    private const string Account = "{\"email\":\"ana@dravetra.me\",\"has_active_access\":true}";

    /// <summary>
    /// Saves under the generation read on the line before, so TrySave accepts the tokens. The same
    /// store is returned so a test can check what the client wrote back into it.
    /// </summary>
    private static (ApiClient Api, TokenStore Tokens) SignedIn(LocalHttp server)
    {
        var tokens = new TokenStore();
        tokens.TrySave(tokens.SessionGeneration, "access-1", "refresh-1");
        return (new ApiClient(server.BaseUrl, tokens), tokens);
    }

    [Fact]
    public async Task A401IsRefreshedOnceAndTheRequestRetriedWithTheNewToken()
    {
        // Three replies in order: the account call that finds the token expired, the refresh, and
        // the retried account call.
        using var server = new LocalHttp()
            .Reply(401, "{\"error\":\"expired\"}")
            .Reply(200, "{\"access_token\":\"access-2\",\"refresh_token\":\"refresh-2\"}")
            .Reply(200, Account);
        var (api, tokens) = SignedIn(server);
        var generation = tokens.SessionGeneration;

        var account = await api.GetAccountAsync();

        Assert.Equal("ana@dravetra.me", account.Email);
        var seen = server.Requests.ToArray();
        Assert.Equal(["/api/v1/account", "/api/v1/auth/refresh", "/api/v1/account"], seen.Select(r => r.Path));
        // The refresh request has to send the refresh token saved by SignedIn.
        Assert.Contains("\"refresh_token\":\"refresh-1\"", seen[1].Body);
        Assert.Equal("Bearer access-2", seen[2].Authorization);
        // A refresh leaves the generation unchanged and replaces both tokens with the rotated
        // pair.
        Assert.Equal(new TokenStore.Session(generation, "access-2", "refresh-2"), tokens.CaptureSession());
    }

    [Fact]
    public async Task ARejectedRefreshSignsTheSessionOut()
    {
        // The second 401 answers the refresh call itself, so no new token exists to retry with.
        using var server = new LocalHttp().Reply(401).Reply(401);
        var (api, tokens) = SignedIn(server);
        var revoked = false;
        api.SessionRevoked += () => revoked = true;

        // The reply belonged to the session that just ended, so it is dropped, not handed back.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(api.GetAccountAsync);

        Assert.True(revoked);
        Assert.False(tokens.HasTokens);
        // Only the account call and the refresh reach the server; the account call is not sent
        // again.
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public async Task A429IsRetriedOnceAfterRetryAfter()
    {
        // Retry-After is one second, so the single retry waits about that long.
        using var server = new LocalHttp().Reply(429, retryAfter: "1").Reply(200, Account);
        var (api, _) = SignedIn(server);

        Assert.Equal("ana@dravetra.me", (await api.GetAccountAsync()).Email);

        // A second 429 is not retried. The queued 200 is never requested, and the 429 surfaces as
        // ApiException.
        using var twice = new LocalHttp().Reply(429, retryAfter: "1").Reply(429, retryAfter: "1").Reply(200, Account);
        var (again, _) = SignedIn(twice);
        var error = await Assert.ThrowsAsync<ApiException>(again.GetAccountAsync);
        Assert.Equal(HttpStatusCode.TooManyRequests, error.StatusCode);
        Assert.Equal(2, twice.Requests.Count);
    }

    /// <summary>
    /// Rows: a recovery_required code fills RecoveryRef and sets IsRecoveryRequired; another code
    /// keeps only the message; a non-JSON body falls back to "HTTP" plus the status number.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"Recovery needed\",\"code\":\"recovery_required\",\"recovery_ref\":\"r-1\"}",
        "Recovery needed", "r-1", true)]
    [InlineData("{\"error\":\"Forbidden\",\"code\":\"seat_limit\"}", "Forbidden", null, false)]
    [InlineData("<html>proxy</html>", "HTTP 403", null, false)]
    public async Task ErrorRepliesBecomeApiExceptions(string body, string message, string? recoveryRef, bool recovery)
    {
        using var server = new LocalHttp().Reply(403, body);
        var (api, _) = SignedIn(server);

        var error = await Assert.ThrowsAsync<ApiException>(api.GetAccountAsync);

        Assert.Equal((HttpStatusCode.Forbidden, message, recoveryRef, recovery),
            (error.StatusCode, error.Message, error.RecoveryRef, error.IsRecoveryRequired));
    }

    [Fact]
    public async Task AnEmptySuccessBodyIsAnError()
    {
        // The JSON literal null reads as no object, which a 200 status must not hide.
        using var server = new LocalHttp().Reply(200, "null");
        var (api, _) = SignedIn(server);

        Assert.Equal("Empty response", (await Assert.ThrowsAsync<ApiException>(api.GetAccountAsync)).Message);
    }

    [Fact]
    public async Task ARefusedHeartbeatIsReadNotThrown()
    {
        using var server = new LocalHttp().Reply(402, "{\"error\":\"Seat taken\",\"code\":\"device_replaced\"}");
        var (api, _) = SignedIn(server);

        // The 402 comes back as a status and body pair, so HeartbeatRefusal can read it without a
        // catch.
        var (status, body) = await api.HeartbeatReplyAsync("c-1");

        Assert.Equal("/api/v1/connect/c-1/heartbeat", server.Requests.Single().Path);
        Assert.Equal("Seat taken", HeartbeatRefusal.FreeSlotLost(status, body));
        Assert.True(HeartbeatRefusal.IsDeviceReplaced(body));
    }
}
