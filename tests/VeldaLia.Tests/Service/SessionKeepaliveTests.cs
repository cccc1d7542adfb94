using System.Net;
using Microsoft.Extensions.Time.Testing;
using VeldaLia.Services;
using Xunit;

namespace VeldaLia.Tests.Service;

public class SessionKeepaliveTests
{
    /// <summary>Answers the heartbeats in order, then 200.</summary>
    private sealed class Replies(params (int Code, string Body)[] replies) : HttpMessageHandler
    {
        public int Beats;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var (code, body) = Beats < replies.Length ? replies[Beats] : (200, "{}");
            Beats++;
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(body) });
        }
    }

    /// <summary>Moves the clock on ten seconds at a time until the session ends or half an hour has passed.</summary>
    private static async Task<string?> RunAsync(SessionKeepalive keepalive, FakeTimeProvider time)
    {
        var ended = new TaskCompletionSource<string>();
        keepalive.SessionEnded += (_, reason) => ended.TrySetResult(reason);
        keepalive.Start("conn-1", "control-token");
        for (var i = 0; i < 180 && !ended.Task.IsCompleted; i++)
        {
            time.Advance(TimeSpan.FromSeconds(10));
            await Task.Delay(5);
        }
        keepalive.Stop();
        return ended.Task.IsCompleted ? ended.Task.Result : null;
    }

    [Theory]
    [InlineData("Plan lapsed", false, 402, "{\"error\":\"Plan lapsed\"}")]
    [InlineData("Seat taken", true, 403, "{\"error\":\"Seat taken\",\"code\":\"device_replaced\"}")]
    [InlineData("Subscription expired, VPN disconnected", false, 403, "")]
    [InlineData("Session expired, please sign in again", false, 401, "")]
    [InlineData("Ended by support", false, 404, "{\"error\":\"Ended by support\",\"code\":\"session_ended\"}")]
    public async Task ARefusalEndsTheSessionOnTheFirstBeat(string reason, bool anotherDevice, int code, string body)
    {
        var replies = new Replies((code, body));
        var time = new FakeTimeProvider();
        using var keepalive = new SessionKeepalive("http://127.0.0.1:1/", new HttpClient(replies), time);

        Assert.Equal(reason, await RunAsync(keepalive, time));
        Assert.Equal(1, replies.Beats);
        Assert.Equal(anotherDevice, keepalive.EndedByAnotherDevice);
    }

    [Fact]
    public async Task OnlyThreePlainNotFoundsInARowEndTheSession()
    {
        var replies = new Replies((404, ""), (200, "{}"), (404, ""), (500, ""), (404, ""), (404, ""));
        var time = new FakeTimeProvider();
        using var keepalive = new SessionKeepalive("http://127.0.0.1:1", new HttpClient(replies), time);

        Assert.Equal("Server lost the session, please reconnect", await RunAsync(keepalive, time));
        Assert.Equal(6, replies.Beats);
    }

    [Theory]
    [InlineData(false, "App closed, VPN disconnected after 3 min without it")]
    [InlineData(true, null)]
    public async Task UiSilenceEndsTheSessionOnlyWithTheKillSwitchOff(bool armed, string? reason)
    {
        var replies = new Replies();
        var time = new FakeTimeProvider();
        using var keepalive = new SessionKeepalive("http://127.0.0.1:1", new HttpClient(replies), time)
        {
            UiSilence = () => TimeSpan.FromMinutes(4),
            KillSwitchArmed = () => armed,
        };

        Assert.Equal(reason, await RunAsync(keepalive, time));
        // Ended before its first heartbeat, or kept beating.
        Assert.Equal(armed, replies.Beats > 0);
    }

    [Fact]
    public async Task ADeadTunnelThatCannotBeRevivedEndsTheSession()
    {
        var revives = 0;
        var time = new FakeTimeProvider();
        using var keepalive = new SessionKeepalive("http://127.0.0.1:1", new HttpClient(new Replies()), time)
        {
            TunnelIdleSeconds = _ => Task.FromResult<int?>(301),
            ReviveTunnel = _ => Task.FromResult(++revives > 1),
        };

        Assert.Equal("Tunnel stopped carrying traffic, VPN disconnected", await RunAsync(keepalive, time));
        Assert.Equal(1, revives);
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData(300, false)]
    [InlineData(301, true)]
    public void IdleLongerThanFiveMinutesIsDead(int? idle, bool dead) =>
        Assert.Equal(dead, SessionKeepalive.IsSilentlyDead(idle));

    [Fact]
    public void ExactlyThreeMinutesOfSilenceKeepsTheSession() =>
        Assert.False(SessionKeepalive.ShouldEndOnUiSilence(TimeSpan.FromMinutes(3), killSwitchArmed: false));
}
