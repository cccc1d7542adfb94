using VeldaLia.Core;
using VeldaLia.Core.Services;
using System.Net.Http;
using System.Text;

namespace VeldaLia.Services;

// Keeps a connection's server-side end date honest while the tunnel is up.
// Lives in the service process, not the UI: the service survives the UI
// crashing or being killed, so the UI can no longer be the thing that ends
// someone's session (and with it the WFP internet block) when it dies. Only
// a normal disconnect, sign-out or service stop releases the session now.
//
// Started from the control pipe's Connect (which carries the connection id
// and the control-only token), stopped on Disconnect/SignOut/Shutdown, and
// the owned token is torn down best-effort so a graceful exit frees the seat
// for the account's next device.
public sealed class SessionKeepalive : IDisposable
{
    /// <summary>
    /// A heartbeat only goes out on a Tick, so beats are 2:00 to 2:10 apart.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);
    // Check cadence; the heartbeat itself goes out every Interval.
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(10);
    // UI silence longer than this ends the session, but only when the kill
    // switch is off.
    private static readonly TimeSpan UiSilenceLimit = TimeSpan.FromMinutes(3);
    // Tunnel idle longer than this means it stopped carrying traffic while
    // the seat stayed alive.
    private static readonly TimeSpan DeadIdleLimit = TimeSpan.FromMinutes(5);
    // How often one session may be rebuilt, so a tunnel whose traffic the idle
    // counter cannot see is not torn down on every heartbeat.
    private static readonly TimeSpan ReviveCooldown = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Counts plain 404s (no refusal body). Only a 2xx resets the count; other codes leave it
    /// unchanged, so 404, 500, 404, 404 still ends the session.
    /// </summary>
    private const int NotFoundLimit = 3;

    private readonly string _baseUrl;
    private readonly HttpClient _http;
    private readonly TimeProvider _timeProvider;
    private CancellationTokenSource? _cts;
    private CancellationToken _owner;
    private string _connectionId = "";
    private string _controlToken = "";
    internal Task Completion { get; private set; } = Task.CompletedTask;

    // Raised when the session ended on its own (refusal, expiry, lost
    // session, UI silence or a dead tunnel), only for the loop that still
    // owns it.
    public event Action<CancellationToken, string>? SessionEnded;
    private void EndSession(CancellationToken owner, string reason)
    {
        if (Owns(owner)) SessionEnded?.Invoke(owner, reason); // see Owns(): a previous loop's call must not fire for a newer owner.
    }

    // Whether the last loop ended its session because another device took
    // the seat rather than because the subscription expired. Reset by every
    // Start, before the loop can fire.
    public bool EndedByAnotherDevice { get; private set; }

    // How long the UI has been silent; null when unknown.
    public Func<TimeSpan>? UiSilence { get; set; }

    // Whether the kill switch is armed; treated as off when not set.
    public Func<bool>? KillSwitchArmed { get; set; }

    // Seconds since the tunnel last carried traffic; null when unknown.
    public Func<CancellationToken, Task<int?>>? TunnelIdleSeconds { get; set; }

    // Rebuilds the tunnel; true when it is back.
    public Func<CancellationToken, Task<bool>>? ReviveTunnel { get; set; }

    /// <summary>
    /// Unknown idle time is never dead. The limit is strict: 300 s passes, 301 s is dead.
    /// </summary>
    public static bool IsSilentlyDead(int? idleSeconds) =>
        idleSeconds is { } idle && idle > DeadIdleLimit.TotalSeconds;

    /// <summary>
    /// Strictly longer than the limit: exactly 3 minutes of silence keeps the session.
    /// </summary>
    public static bool ShouldEndOnUiSilence(TimeSpan silence, bool killSwitchArmed) =>
        !killSwitchArmed && silence > UiSilenceLimit;

    public SessionKeepalive(string baseUrl)
    {
        // Request paths start with "/", so a trailing slash here would double it.
        _baseUrl = baseUrl.TrimEnd('/');
        // The heartbeat carries the session token, and the account the server
        // then reports goes right back into the kill switch's allow rule.
        PinnedHttp.ValidatePins();
        _http = new HttpClient(PinnedHttp.CreateHandler()) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(ClientAgent.Value);
        _timeProvider = TimeProvider.System;
    }

    // Test seam: inject the handler and clock.
    internal SessionKeepalive(string baseUrl, HttpClient http, TimeProvider timeProvider)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _http = http;
        _timeProvider = timeProvider;
    }

    public void Start(string connectionId, string controlToken)
    {
        // Cancelling the previous loop first makes its Owns checks fail before this session's
        // token is stored.
        Stop();
        // Reset even when no loop starts, so a stale flag never outlives its session.
        EndedByAnotherDevice = false;
        if (string.IsNullOrEmpty(connectionId) || string.IsNullOrEmpty(controlToken))
        {
            Logger.Warn("Keepalive not started: the UI supplied no connection token (older build?)");
            return;
        }
        var cts = new CancellationTokenSource();
        _cts = cts;
        var owner = cts.Token;
        _owner = owner;
        _connectionId = connectionId;
        _controlToken = controlToken;
        // Completion stays the simple exit signal for callers and tests
        // (TeardownAsync's wait, graceful stops); a throwing loop still
        // faults it.
        Completion = Task.Run(() => LoopAsync(connectionId, controlToken, owner), CancellationToken.None);
    }

    // Only the session captured by that loop may end itself: a loop that
    // already woke past its cancellation wait and then paused (the idle probe
    // awaits a pipe round trip) could otherwise kill a LATER session of the
    // same process. Its own CTS is the only proof of ownership.
    internal bool Owns(CancellationToken owner) => owner == _owner && !owner.IsCancellationRequested;

    public void Stop()
    {
        // The exchange lets only one of several concurrent callers cancel and dispose the source.
        // Later calls return at once.
        var cts = Interlocked.Exchange(ref _cts, null);
        if (cts is null) return;
        try { cts.Cancel(); } catch (ObjectDisposedException) { } // keepalive threw and was disposed
        cts.Dispose();
    }

    // Best-effort: one DELETE, bounded to five seconds, so a graceful
    // disconnect/quit frees the seat.
    public async Task TeardownAsync()
    {
        // Both copied up front, so the id and token sent always belong together.
        var connectionId = _connectionId;
        var controlToken = _controlToken;
        if (string.IsNullOrEmpty(connectionId) || string.IsNullOrEmpty(controlToken)) return;
        try
        {
            // The 5-second bound is under the client's 30-second timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var request = Build(HttpMethod.Delete, $"/api/v1/connect/{Uri.EscapeDataString(connectionId)}", controlToken, false);
            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
            Logger.Info($"Session teardown returned {(int)response.StatusCode}");
        }
        catch (Exception e)
        {
            Logger.Warn("Session teardown failed: " + e.Message);
        }
    }

    private async Task LoopAsync(string connectionId, string controlToken, CancellationToken ct)
    {
        var notFoundStreak = 0;
        // The first heartbeat goes out a full Interval after start, not right away.
        var lastBeat = _timeProvider.GetUtcNow();
        // MinValue lets the first dead reading always try a rebuild.
        var lastReviveAt = DateTimeOffset.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(Tick, _timeProvider, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            // A loop cancelled while paused inside an await (a superseding
            // Start ends it that way) must wind down without acting for the
            // newer session: every action below is gated on Owns(ct).
            if (!Owns(ct)) return;
            if (_timeProvider.GetUtcNow() - lastBeat < Interval) continue;
            // Stamped before the request, so a failed or slow beat still waits a whole Interval
            // before the next try.
            lastBeat = _timeProvider.GetUtcNow();
            // A UI that stayed silent too long was closed: release the seat,
            // unless the kill switch is armed.
            var silence = UiSilence?.Invoke();
            // Unknown silence never ends the session, and an unset kill switch check counts as
            // off.
            if (silence is { } s && ShouldEndOnUiSilence(s, KillSwitchArmed?.Invoke() ?? false))
            {
                EndSession(ct, $"App closed, VPN disconnected after {UiSilenceLimit.TotalMinutes:0} min without it");
                return; // the loop ends; the host drops the session
            }
            string? refusal = null;
            // Whether a 402/403 refusal says another device took the seat.
            var replaced = false;
            int code;
            try
            {
                using var request = Build(HttpMethod.Post, $"/api/v1/connect/{Uri.EscapeDataString(connectionId)}/heartbeat", controlToken, true);
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                code = (int)response.StatusCode;
                if (code is 402 or 403)
                {
                    var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    refusal = HeartbeatRefusal.RefusalReason(body);
                    replaced = HeartbeatRefusal.IsDeviceReplaced(body);
                }
                else if (code == 404)
                    refusal = HeartbeatRefusal.EndedReason(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                Logger.Warn("Keepalive failed: " + e.Message);
                continue; // transient network error: try again next interval
            }

            // The await above may land after a newer session took over or after
            // an external Stop ("Disconnect when I close the app"): act only
            // while this task still owns the tokens it keeps alive.
            if (!Owns(ct)) return;

            if (code is >= 200 and < 300)
            {
                notFoundStreak = 0;
                // Success says the server still keeps the session; the idle
                // probe says whether THIS machine is still carrying traffic on
                // it.
                var idle = await TryIdleSecondsAsync(ct).ConfigureAwait(false);
                if (!Owns(ct)) return;
                if (IsSilentlyDead(idle))
                {
                    // At most one rebuild per cooldown.
                    var now = _timeProvider.GetUtcNow();
                    var revived = false;
                    // Inside the cooldown no rebuild is tried, so a second dead reading within 10
                    // minutes ends the session.
                    if (now - lastReviveAt >= ReviveCooldown)
                    {
                        // Stamped before the attempt, so a failed rebuild also starts the
                        // cooldown.
                        lastReviveAt = now;
                        revived = await TryReviveAsync(ct).ConfigureAwait(false);
                    }
                    if (!Owns(ct)) return;
                    if (!revived)
                    {
                        // Dead evidence but nothing brought the tunnel back:
                        // end the session now.
                        EndSession(ct, "Tunnel stopped carrying traffic, VPN disconnected");
                        return;
                    }
                }
            }
            else if (code is 402 or 403)
            {
                // The flag rides the session-ended event so a replaced seat is
                // not reported as an expired subscription.
                EndedByAnotherDevice = replaced;
                EndSession(ct, refusal ?? "Subscription expired, VPN disconnected"); // device limit, replacement, or expiry
                return;
            }
            else if (code == 401)
            {
                EndSession(ct, "Session expired, please sign in again");
                return;
            }
            else if (code == 404 && refusal is not null)
            {
                // A refusal is terminal even on the first verdict.
                EndSession(ct, refusal);
                return;
            }
            else if (code == 404
                     && ++notFoundStreak >= NotFoundLimit)
            {
                // A plain 404 several times in a row: the session is gone.
                EndSession(ct, "Server lost the session, please reconnect");
                return;
            }
        }
    }

    private async Task<int?> TryIdleSecondsAsync(CancellationToken owner)
    {
        if (!Owns(owner) || TunnelIdleSeconds is null) return null;
        try { return await TunnelIdleSeconds(owner).ConfigureAwait(false); }
        catch (Exception e) { Logger.Warn("Keepalive idle probe failed: " + e.Message); return null; }
    }

    private async Task<bool> TryReviveAsync(CancellationToken owner)
    {
        if (!Owns(owner) || ReviveTunnel is null) return false;
        try { return await ReviveTunnel(owner).ConfigureAwait(false); }
        catch (Exception e) { Logger.Warn("Keepalive revive failed: " + e.Message); return false; }
    }

    // Ends the current session from outside the loop; a stale loop still
    // must not kill a newer connect. True when a session was live to end.
    internal bool EndCurrentSession(string reason)
    {
        // After Stop, _cts is null, so nothing is raised for a stopped session.
        if (_cts is null) return false;
        EndSession(_owner, reason);
        return true;
    }

    private HttpRequestMessage Build(HttpMethod method, string path, string controlToken, bool body)
    {
        // Only the base URL is raw. The connection id is escaped by the callers.
        var request = new HttpRequestMessage(method, _baseUrl + path);
        request.Headers.Add("X-Connection-Token", controlToken);
        if (body)
        {
            // The heartbeat POST sends an empty JSON object. The DELETE has no body.
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        }
        return request;
    }

    public void Dispose()
    {
        // Cancelling first lets an in-flight heartbeat end through cancellation before the client
        // is disposed.
        Stop();
        _http.Dispose();
    }
}
