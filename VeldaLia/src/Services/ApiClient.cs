using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using VeldaLia.Core;
using VeldaLia.Core.Services;
using VeldaLia.Crypto;
using VeldaLia.Models;

namespace VeldaLia.Services;

public class ApiClient : IDisposable
{
    private bool _disposed;
    private static HttpClient? _sharedHttp;
    private static readonly object _httpLock = new();
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private readonly TokenStore _tokens;
    private readonly string _baseUrl;

    /// <summary>
    /// Raised when a session that was valid a moment ago turns out to be revoked or invalid
    /// (refresh token rejected by the server, or an authenticated request with no access token
    /// left). The <see cref="TokenStore"/> has already been cleared at that point; this event
    /// lets the shell and the service tear down whatever was derived from that session too.
    /// </summary>
    public event Action? SessionRevoked;

    public ApiClient(string baseUrl, TokenStore tokens)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _tokens = tokens;
        // Pins are checked on every construction, before the shared client is reused, so a bad pin
        // set fails here even when another instance already built the client.
        PinnedHttp.ValidatePins();
        _http = GetOrCreateHttpClient();
    }

    /// <summary>
    /// One HttpClient and handler serve every ApiClient in the process; the second null check
    /// inside the lock stops two threads that both saw null from each building one.
    /// </summary>
    private static HttpClient GetOrCreateHttpClient()
    {
        if (_sharedHttp is not null) return _sharedHttp;
        lock (_httpLock)
        {
            if (_sharedHttp is not null) return _sharedHttp;
            var handler = PinnedHttp.CreateHandler();
            _sharedHttp = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(180)
            };
            _sharedHttp.DefaultRequestHeaders.UserAgent.ParseAdd(ClientAgent.Value);
            return _sharedHttp;
        }
    }

    // ── Auth ──

    public async Task<LoginResponse> LoginAsync(string email, string password, bool recoveryGate = false,
        RecoveryProof? recovery = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var generation = _tokens.SessionGeneration;
        var loginHash = await Task.Run(() => LoginHasher.ComputeLoginHash(password, email.Trim().ToLowerInvariant()), ct);
        ct.ThrowIfCancellationRequested();
        RequireSession(generation);

        var body = AuthBody(email, loginHash, recoveryGate, recovery);
        var response = await PostAsync<LoginResponse>("/api/v1/auth/login", body, auth: false, ct: ct);
        AdoptLoginResponse(generation, response, ct);
        return response;
    }

    /// <summary>
    /// Creates an account. A successful response is a token pair issued on the spot, so it is
    /// parsed as <see cref="TokenPair"/> and saved as the new session.
    /// </summary>
    public async Task<TokenPair?> RegisterAsync(string email, string password, string captchaToken,
        bool recoveryGate = false, RecoveryProof? recovery = null, CancellationToken ct = default)
    {
        // Checked before any hashing or network call, so a missing captcha never costs a round
        // trip.
        if (string.IsNullOrWhiteSpace(captchaToken))
            throw new ArgumentException("Complete the security check before creating an account.", nameof(captchaToken));

        ct.ThrowIfCancellationRequested();
        var generation = _tokens.SessionGeneration;
        var loginHash = await Task.Run(() => LoginHasher.ComputeLoginHash(password, email.Trim().ToLowerInvariant()), ct);
        ct.ThrowIfCancellationRequested();
        RequireSession(generation);

        var body = AuthBody(email, loginHash, recoveryGate, recovery);
        body["captcha_token"] = captchaToken;
        var response = await PostAsync<TokenPair>("/api/v1/auth/register", body, auth: false, ct: ct);
        SaveLogin(generation, response.AccessToken, response.RefreshToken, ct);
        return response;
    }

    /// <summary>
    /// The JSON body shared by login and register. A recovery gate adds two fields the user never
    /// types: the marker for the recovery gate, and this installation's device id. A recovery
    /// proof adds the recovery address, its emailed code and the recovery reference.
    /// </summary>
    private JsonObject AuthBody(string email, string loginHash, bool recoveryGate, RecoveryProof? recovery)
    {
        // The email is sent as typed; only the hash input is normalized.
        var body = new JsonObject { ["email"] = email, ["login_hash"] = loginHash };
        if (recoveryGate)
        {
            body["recovery_gate"] = true;
            body["device_id"] = _tokens.GetInstallationId();
        }

        if (recovery is not null)
        {
            body["recovery_email"] = recovery.Email.Trim();
            body["recovery_email_code"] = recovery.Code.Trim();
            body["recovery_ref"] = recovery.Reference;
        }

        return body;
    }

    /// <summary>
    /// Emails a six-digit code to the account's recovery address, quoting the recovery reference
    /// the server handed out.
    /// </summary>
    public Task SendRecoveryEmailCodeAsync(string email, string reference, CancellationToken ct = default) =>
        PostAsync<object>("/api/v1/auth/recovery-email/code",
            new { email = email.Trim(), reference }, auth: false, ct: ct);

    /// <summary>
    /// Emails a six-digit code that resets 2FA when the authenticator is lost. Only the temp token
    /// from the first sign-in step is needed.
    /// </summary>
    public Task SendLost2FACodeAsync(string tempToken, CancellationToken ct = default) =>
        PostAsync<object>("/api/v1/auth/2fa/lost/code",
            new { temp_token = tempToken }, auth: false, ct: ct);

    /// <summary>
    /// Spends the 2FA reset code and saves the session the server returns.
    /// </summary>
    public async Task<LoginResponse?> VerifyLost2FAAsync(string tempToken, string code,
        CancellationToken ct = default)
    {
        // The generation is captured before the request, so tokens that arrive after a session
        // change are refused by SaveLogin.
        var generation = _tokens.SessionGeneration;
        var response = await PostAsync<LoginResponse>("/api/v1/auth/2fa/lost/verify",
            new Login2FARequest(tempToken, code.Trim()), auth: false, ct: ct);
        SaveLogin(generation, response.AccessToken, response.RefreshToken, ct);
        return response;
    }

    public async Task LogoutAsync()
    {
        var generation = _tokens.SessionGeneration;
        // The request is started before the tokens are cleared. SendCoreAsync reads the session
        // and sets the Authorization header before its first await, so the header still carries
        // the old access token.
        var revocation = PostAsync<object>("/api/v1/auth/logout", new { }, auth: true);

        // Local sign-out does not wait for the server. The logout request above already carries
        // the session's access token.
        _tokens.TryClear(generation);
        // Once the session has changed, the awaited request may end in RequireSession's
        // OperationCanceledException. The catch below swallows that along with network errors.
        try
        {
            await revocation;
        }
        catch (Exception)
        {
            // Ignore - the server revocation is best-effort.
        }
    }

    public async Task<LoginResponse> Login2FAAsync(string tempToken, string code,
        CancellationToken ct = default)
    {
        var generation = _tokens.SessionGeneration;
        var body = new Login2FARequest(tempToken, code);
        var response = await PostAsync<LoginResponse>("/api/v1/auth/login/2fa", body, auth: false, ct: ct);
        AdoptLoginResponse(generation, response, ct);
        return response;
    }

    /// <summary>
    /// Sent without auth, since only the temp token from the first sign-in step exists yet. The raw
    /// JSON is returned unparsed so the caller can pass it straight to the platform passkey API.
    /// </summary>
    public async Task<string> WebAuthnBeginAsync(string tempToken, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(new { temp_token = tempToken });
        var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/v1/auth/webauthn/begin")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        return await SendRawAsync(request, ct);
    }

    public async Task<TokenPair> WebAuthnFinishAsync(string tempToken, string assertionJson,
        CancellationToken ct = default)
    {
        var generation = _tokens.SessionGeneration;
        var body = new JsonObject
        {
            ["temp_token"] = tempToken,
            ["assertion"] = JsonNode.Parse(assertionJson)!
        };
        var response = await PostAsync<TokenPair>("/api/v1/auth/webauthn/finish", body, auth: false, ct: ct);
        SaveLogin(generation, response.AccessToken, response.RefreshToken, ct);
        return response;
    }

    public async Task ForgotPasswordAsync(string email)
    {
        await PostAsync<object>("/api/v1/auth/forgot-password", new { email }, auth: false);
    }

    /// <summary>
    /// Permanently delete the account. A TOTP code or a passkey assertion is sent when the server
    /// asked for a second factor. Returns the 2FA challenge when the server answers 403 asking for
    /// one; otherwise returns null on success and throws on failure.
    /// </summary>
    public async Task<DeleteChallenge?> DeleteAccountAsync(string email, string password,
        string? totpCode = null, string? assertionJson = null)
    {
        // Same normalization as sign-in, so the hash matches the one the server stored.
        var loginHash = await Task.Run(() => LoginHasher.ComputeLoginHash(password, email.Trim().ToLowerInvariant()));
        var body = new JsonObject { ["login_hash"] = loginHash };
        if (totpCode is not null) body["totp_code"] = totpCode;
        if (assertionJson is not null) body["assertion"] = JsonNode.Parse(assertionJson);
        var request = new HttpRequestMessage(HttpMethod.Delete, _baseUrl + "/api/v1/account")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // SendCoreAsync is used instead of SendAsync, because a 403 carrying a 2FA challenge must
        // come back as a value and not be thrown.
        var response = await SendCoreAsync(request, auth: true);
        var text = await response.Content.ReadAsStringAsync();
        // A 403 counts as a challenge only when its body parses and says Requires2fa. Any other
        // 403 falls through and throws below.
        if (response.StatusCode == HttpStatusCode.Forbidden
            && TryParse<DeleteChallenge>(text) is { Requires2fa: true } challenge)
            return challenge;
        if (!response.IsSuccessStatusCode)
        {
            var error = TryParse<ApiError>(text);
            throw new ApiException(error?.Error ?? $"HTTP {(int)response.StatusCode}", response.StatusCode);
        }
        return null;
    }

    // ── Mail keys (PGP + PQXDH) ──

    /// <summary>
    /// Register a freshly generated mail key bundle with the server.
    /// </summary>
    public Task InitializeMailKeysAsync(MailKeys.Generated keys) =>
        PostAsync<Dictionary<string, bool>>("/api/v1/account/keys/initialize", keys, auth: true);

    /// <summary>
    /// Fetch the account's sealed mail keys from the server.
    /// </summary>
    public Task<SealedMailKeys> SealedMailKeysAsync() =>
        GetAsync<SealedMailKeys>("/api/v1/account/keys/sealed", auth: true);

    /// <summary>
    /// Upload a recovery bundle resealed with a new recovery half.
    /// </summary>
    public Task RegenerateRecoveryAsync(RecoveryBundle bundle) =>
        PostAsync<Dictionary<string, bool>>("/api/v1/account/recovery/regenerate", bundle, auth: true);

    /// <summary>
    /// Start a password-reset by mnemonic. The returned <see cref="RecoveryEnvelope"/> is opened
    /// with the user's recovery phrase in <see cref="RecoveryCompleteAsync"/>.
    /// </summary>
    public Task<RecoveryEnvelope> RecoveryStartAsync(string email) =>
        PostAsync<RecoveryEnvelope>("/api/v1/auth/recovery/start", new { email = email.Trim().ToLowerInvariant() }, auth: false);

    /// <summary>
    /// Complete a password-reset. Recovers the mail keys from the <paramref name="envelope"/> with
    /// the mnemonic, re-seals them under the new password and sends them together with the new
    /// login hash. Returns the server's response.
    /// </summary>
    public async Task<RecoveryCompleteResponse> RecoveryCompleteAsync(
        string email, RecoveryEnvelope envelope, IReadOnlyList<string> mnemonic, string newPassword)
    {
        var normalized = email.Trim().ToLowerInvariant();
        // Key recovery and hashing are CPU-bound, so they run off the caller's thread. A malformed
        // RecoveryEphPub throws FormatException from the task.
        var (recovered, loginHash) = await Task.Run(() =>
        {
            var keys = MailKeys.Recover(normalized, newPassword, mnemonic, new MailKeys.Sealed(
                envelope.RecoveryDhPriv, envelope.RecoveryMlkemPriv, envelope.RecoverySentKey,
                envelope.DhPub, envelope.MlkemPub, envelope.KeyId),
                envelope.RecoveryEphPub is null ? null : Convert.FromBase64String(envelope.RecoveryEphPub),
                envelope.RecoveryToken);
            var hash = LoginHasher.ComputeLoginHash(newPassword, normalized);
            return (keys, hash);
        });

        // Public halves come back from the envelope unchanged, and private halves come from the
        // recovery, so the server keeps the same key id and public keys.
        var body = new RecoveryCompleteRequest(
            normalized, envelope.RecoveryToken, loginHash, envelope.KeyId,
            envelope.DhPub,
            recovered.DhPriv,
            envelope.MlkemPub,
            recovered.MlkemPriv,
            recovered.SentKey,
            recovered.RecoveryDhPriv,
            recovered.RecoveryMlkemPriv,
            recovered.RecoverySentKey,
            recovered.Proof);

        return await PostAsync<RecoveryCompleteResponse>("/api/v1/auth/recovery/complete", body, auth: false);
    }

    // ── TOTP ──

    public Task<TotpSetupResponse> TotpSetupAsync() =>
        PostAsync<TotpSetupResponse>("/api/v1/account/totp/setup", new { }, auth: true);

    public Task TotpVerifyAsync(string code) =>
        PostAsync<Dictionary<string, string>>("/api/v1/account/totp/verify", new TotpCodeRequest(code), auth: true);

    public Task TotpDisableAsync(string code) =>
        DeleteWithBodyAsync("/api/v1/account/totp", new TotpCodeRequest(code));

    // ── Passkeys (WebAuthn) ──

    public async Task<string> PasskeyRegisterBeginAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/v1/account/webauthn/register/begin")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json")
        };
        // Read raw rather than deserialized, because the options JSON is handed on to the platform
        // passkey API as is.
        var response = await SendCoreAsync(request, auth: true);
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var error = TryParse<ApiError>(raw);
            throw new ApiException(error?.Error ?? $"HTTP {(int)response.StatusCode}", response.StatusCode);
        }

        return raw;
    }

    public Task PasskeyRegisterFinishAsync(string attestationJson, string name)
    {
        var body = new JsonObject
        {
            ["attestation"] = JsonNode.Parse(attestationJson),
            ["name"] = name
        };

        return PostAsync<Dictionary<string, string>>("/api/v1/account/webauthn/register/finish", body, auth: true);
    }

    public Task<PasskeysResponse> PasskeyListAsync() =>
        GetAsync<PasskeysResponse>("/api/v1/account/webauthn/credentials", auth: true);

    public Task PasskeyRemoveAsync(string credentialId)
    {
        var body = new JsonObject
        {
            ["credential_id"] = credentialId
        };

        return PostAsync<Dictionary<string, string>>("/api/v1/account/webauthn/remove", body, auth: true);
    }

    public Task PasskeyRenameAsync(string credentialId, string name)
    {
        var body = new JsonObject
        {
            ["credential_id"] = credentialId,
            ["name"] = name
        };

        return PostAsync<Dictionary<string, string>>("/api/v1/account/webauthn/rename", body, auth: true);
    }

    public async Task<string> AccountWebAuthnBeginAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/v1/account/webauthn/begin")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json")
        };
        var response = await SendCoreAsync(request, auth: true);
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var error = TryParse<ApiError>(raw);
            throw new ApiException(error?.Error ?? $"HTTP {(int)response.StatusCode}", response.StatusCode);
        }

        return raw;
    }

    // ── Servers ──

    public async Task<List<ServerInfo>> GetServersAsync()
    {
        var list = await GetServerListAsync();
        return list.Servers;
    }

    public async Task<ServerListResponse> GetServerListAsync()
    {
        var list = await GetAsync<ServerListResponse>("/api/v1/servers", auth: true);
        // An empty list can be a real outage, so only a non-empty list where no server carries a
        // public IP triggers a token refresh and a second fetch; the guard stops a genuinely empty
        // list from costing a refresh on every load.
        if (list.Servers.Count == 0 || list.Servers.Any(s => !string.IsNullOrEmpty(s.PublicIp)))
            return list;

        // The captured access token lets TryRefreshAsync see whether another caller already
        // refreshed. Without a refresh token there is nothing to try, so the first list is
        // returned.
        var session = _tokens.CaptureSession();
        if (session.RefreshToken is null || await TryRefreshAsync(session.Generation, session.AccessToken, default) is null)
            return list;

        // At most one refetch: this second result is returned even if it still lacks public IPs.
        return await GetAsync<ServerListResponse>("/api/v1/servers", auth: true);
    }

    /// <summary>
    /// Whether the most recent connect got its preshared key from the server's sealed box.
    /// </summary>
    public bool LastPskSealed { get; private set; }

    /// <summary>
    /// Wraps a whole set of attempts - every retry and its backoff included - in one deadline.
    /// HttpClient.Timeout is per attempt, so without this three attempts can sit for three
    /// times the advertised timeout and nothing in the service notices until a human does.
    /// </summary>
    internal static async Task<T> WithinAsync<T>(TimeSpan limit, CancellationToken ct,
        Func<CancellationToken, Task<T>> send)
    {
        // The linked source fires on either the caller's token or the deadline. The filter below
        // tells them apart: the caller's own cancellation, or a session change, propagates
        // unchanged, while an expired deadline becomes a timeout with a TimeoutException inner.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(limit);
        try
        {
            return await send(deadline.Token);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new TaskCanceledException("The request timed out.", new TimeoutException());
        }
    }

    /// <summary>
    /// Bounded retry for an AUTHENTICATED request that hit a dead socket. Any request after a
    /// long stretch of disconnect can meet an HttpClient connection pool full of connections
    /// whose NAT entries were swept, so a single attempt fails with a spurious
    /// "connection reset" even though the request itself was fine.
    ///
    /// SAFETY: only used for POST /connect and /connect/multihop. POST /disconnect is
    /// deliberately excluded - retrying teardown could destroy a connection the user established
    /// in the meantime. Login/refresh are excluded too.
    /// </summary>
    private static async Task<T> RetryingDeadSocketAsync<T>(Func<Task<T>> send, int attempts = 3)
    {
        // The loop makes attempts - 1 guarded tries, and the last try below is unguarded, so its
        // exception reaches the caller. With attempts = 3 that is up to three sends, with waits of
        // 1 s and then 2 s between them.
        for (var attempt = 1; attempt < attempts; attempt++)
        {
            try
            {
                return await send();
            }
            catch (TaskCanceledException)
            {
                // A cancellation (possibly a timeout!) is never worth a second 40s attempt.
                throw;
            }
            catch (HttpRequestException)
            {
                // The backoff takes no cancellation token; the outer WithinAsync deadline is only
                // seen by the next send.
                await Task.Delay(1000 * attempt);
            }
        }
        return await send();
    }

    public async Task<ConnectResponse> ConnectAsync(ConnectRequest req, CancellationToken ct = default)
    {
        // A fresh post-quantum key pair is made per call and never reused across connects. Its
        // public key rides in the request so the server can seal the preshared key to it.
        var pq = PqPsk.Generate();
        var body = req with { PqPub = pq.PublicKey };

        // Bounded at the call: inside it, the dead-socket retry can run more than one attempt.
        var response = await WithinAsync(TimeSpan.FromSeconds(40), ct,
            t => RetryingDeadSocketAsync(() =>
                PostAsync<ConnectResponse>("/api/v1/connect", body, auth: true, ct: t), attempts: 3));

        // Strength is taken from whichever line survived the round trip, not from what we asked
        // for: a proxy that strips an unknown field looks identical to a server that ignored it.
        var psk = pq.Unseal(response.PskBox, response.PresharedKey,
            response.ConnectionId, req.PublicKey, response.ServerPublicKey);
        // Set after every successful connect, so it always describes the most recent one. A failed
        // connect leaves the previous value.
        LastPskSealed = pq.LastOrigin == PqPsk.PSKOrigin.Sealed;
        return response with { PresharedKey = psk };
    }

    public async Task<MultiHopResponse> ConnectMultiHopAsync(MultiHopRequest req, CancellationToken ct = default)
    {
        var pq = PqPsk.Generate();
        var body = req with { PqPub = pq.PublicKey };
        // Multihop gets a longer overall limit (55 s) than a single hop, with the same
        // three-attempt retry and sealed-key handling.
        var response = await WithinAsync(TimeSpan.FromSeconds(55), ct,
            t => RetryingDeadSocketAsync(() =>
                PostAsync<MultiHopResponse>("/api/v1/connect/multihop", body, auth: true, ct: t), attempts: 3));

        var psk = pq.Unseal(response.PskBox, response.PresharedKey,
            response.ConnectionId, req.PublicKey, response.ServerPublicKey);
        LastPskSealed = pq.LastOrigin == PqPsk.PSKOrigin.Sealed;
        return response with { PresharedKey = psk };
    }

    public Task DisconnectAsync(string connectionId) =>
        DeleteAsync($"/api/v1/connect/{Uri.EscapeDataString(connectionId)}");

    /// <summary>
    /// A non-success status is returned as a number, not thrown.
    /// </summary>
    public async Task<int> HeartbeatAsync(string connectionId)
        => (await HeartbeatReplyAsync(connectionId)).status;

    /// <summary>
    /// Status plus the response body, so the caller can tell why a heartbeat was refused rather
    /// than treating every failure alike.
    /// </summary>
    public async Task<(int status, string body)> HeartbeatReplyAsync(string connectionId)
    {
        // One attempt, not three: a heartbeat is idempotent, so the next tick is the retry.
        var request = new HttpRequestMessage(HttpMethod.Post,
            _baseUrl + $"/api/v1/connect/{Uri.EscapeDataString(connectionId)}/heartbeat")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json")
        };
        // No retry or deadline wrapper here, and status codes are not turned into exceptions, so
        // the caller decides what a refusal means.
        var response = await SendCoreAsync(request, auth: true);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    // ── Account ──

    public Task<AccountInfo> GetAccountAsync() =>
        GetAsync<AccountInfo>("/api/v1/account", auth: true);

    public Task<object> UpdateSettingsAsync(object settings) =>
        PutAsync<object>("/api/v1/account/settings", settings, auth: true);

    public Task<DevicesResponse> GetDevicesResponseAsync() =>
        GetAsync<DevicesResponse>("/api/v1/account/devices", auth: true);

    /// <summary>
    /// A missing devices array is treated as an empty list.
    /// </summary>
    public async Task<List<DeviceInfo>> GetDevicesAsync() =>
        (await GetDevicesResponseAsync()).Devices ?? new List<DeviceInfo>();

    public Task RemoveDeviceAsync(string id) =>
        DeleteAsync($"/api/v1/account/devices/{Uri.EscapeDataString(id)}");

    /// <summary>
    /// End every remembered device's session at once. This rides the signed-in session rather than
    /// needing the account password again.
    /// </summary>
    public Task<SignOutAllResponse> SignOutAllDevicesAsync() =>
        PostAsync<SignOutAllResponse>("/api/v1/account/devices/signout-all", new { }, auth: true);

    // ── Billing ──

    public Task<BillingStatus> GetBillingStatusAsync() =>
        GetAsync<BillingStatus>("/api/v1/billing/status", auth: true);

    public Task<CheckoutResponse> CreateStripeCheckoutAsync(string plan) =>
        PostAsync<CheckoutResponse>("/api/v1/billing/stripe/checkout", new { plan }, auth: true);

    public Task<PlanPrices> GetPlanPricesAsync() =>
        GetAsync<PlanPrices>("/api/v1/billing/plans", auth: true);

    public Task<UpsellStatus> GetUpsellStatusAsync() =>
        GetAsync<UpsellStatus>("/api/v1/upsell", auth: true);

    public Task RecordUpsellEventAsync(UpsellEvent ev) =>
        PostAsync<Dictionary<string, string>>("/api/v1/upsell/events", ev, auth: true);

    // ── Canary ──

    public Task<WarrantCanary> GetWarrantCanaryAsync() =>
        GetAsync<WarrantCanary>("/api/v1/canary", auth: false);

    public Task<VersionInfo> GetVersionAsync() =>
        GetAsync<VersionInfo>(
            $"/api/v1/version?platform=windows&version={Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)}",
            auth: false);

    public Task<WhoAmIInfo> GetWhoAmIAsync() =>
        GetAsync<WhoAmIInfo>("/api/v1/whoami", auth: false);

    // ── Admin ──

    public Task<AbuseResponse> GetAdminAbuseAsync() =>
        GetAsync<AbuseResponse>("/api/v1/admin/abuse", auth: true);

    public Task<DnsblResponse> GetAdminDnsblAsync() =>
        GetAsync<DnsblResponse>("/api/v1/admin/dnsbl", auth: true);

    public Task<AdminConnectionsResponse> GetAdminConnectionsAsync() =>
        GetAsync<AdminConnectionsResponse>("/api/v1/admin/connections", auth: true);

    public Task<AdminAuditResponse> GetAdminAuditAsync() =>
        GetAsync<AdminAuditResponse>("/api/v1/admin/audit", auth: true);

    public Task<MetricsSummary> GetAdminMetricsAsync() =>
        GetAsync<MetricsSummary>("/api/v1/admin/metrics", auth: true);

    // ── Private helpers ──

    private async Task<T> GetAsync<T>(string path, bool auth = true)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        return await SendAsync<T>(request, auth);
    }

    /// <summary>
    /// A caller's cancellation token reaches only POST. GET, PUT and DELETE always send with no
    /// token.
    /// </summary>
    private async Task<T> PostAsync<T>(string path, object body, bool auth = true, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(body);
        var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        return await SendAsync<T>(request, auth, ct);
    }

    private async Task<T> PutAsync<T>(string path, object body, bool auth = true)
    {
        var json = JsonSerializer.Serialize(body);
        var request = new HttpRequestMessage(HttpMethod.Put, _baseUrl + path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        return await SendAsync<T>(request, auth);
    }

    private async Task DeleteAsync(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, _baseUrl + path);
        await SendAsync<object>(request, auth: true);
    }

    private async Task DeleteWithBodyAsync(string path, object body)
    {
        var json = JsonSerializer.Serialize(body);
        var request = new HttpRequestMessage(HttpMethod.Delete, _baseUrl + path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        await SendAsync<object>(request, auth: true);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, bool auth, CancellationToken ct = default)
    {
        var response = await SendCoreAsync(request, auth, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        // The body read can finish even though cancellation was asked during it, so cancellation
        // is checked again before any result is returned.
        ct.ThrowIfCancellationRequested();

        if (!response.IsSuccessStatusCode)
        {
            var error = TryParse<ApiError>(body);
            throw new ApiException(error?.Error ?? $"HTTP {(int)response.StatusCode}", response.StatusCode,
                error?.Code, error?.RecoveryRef);
        }

        // A body of the JSON literal null is an error, not a null result.
        return JsonSerializer.Deserialize<T>(body)
               ?? throw new ApiException("Empty response", response.StatusCode);
    }

    private async Task<string> SendRawAsync(HttpRequestMessage request, CancellationToken ct = default)
    {
        var response = await SendCoreAsync(request, auth: false, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        ct.ThrowIfCancellationRequested();

        if (!response.IsSuccessStatusCode)
        {
            var error = TryParse<ApiError>(body);
            throw new ApiException(error?.Error ?? $"HTTP {(int)response.StatusCode}", response.StatusCode);
        }

        // An empty success body is refused, because callers hand this text straight to a JSON
        // consumer.
        if (string.IsNullOrEmpty(body)) throw new ApiException("Empty response", response.StatusCode);
        return body;
    }

    private async Task<HttpResponseMessage> SendCoreAsync(HttpRequestMessage request, bool auth,
        CancellationToken ct = default)
    {
        // Everything below is measured against this one snapshot. Any later change of session
        // generation makes RequireSession dispose the response and throw
        // OperationCanceledException, so a reply meant for an old session is never handed back.
        var session = _tokens.CaptureSession();
        if (auth && session.AccessToken is null)
        {
            // An authenticated call with no token means the session is gone. The session is
            // cleared and SessionRevoked is raised before the throw, so the UI returns to sign-in.
            Logger.Warn("Authenticated request with no access token, session gone");
            RevokeSession(session.Generation);
            throw new ApiException("Session expired, please sign in again.", HttpStatusCode.Unauthorized);
        }

        if (auth)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);

        var response = await _http.SendAsync(request, ct);
        RequireSession(session.Generation, response);
        var latestRequest = request;

        // On 401, try to refresh and retry once
        if (response.StatusCode == HttpStatusCode.Unauthorized && auth && session.RefreshToken is not null)
        {
            var newToken = await TryRefreshAsync(session.Generation, session.AccessToken, ct);
            RequireSession(session.Generation, response);

            if (newToken is not null)
            {
                // Clone the request and retry
                var retry = await CloneRequest(request);
                RequireSession(session.Generation, response);
                retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", newToken);
                response.Dispose();
                response = await _http.SendAsync(retry, ct);
                RequireSession(session.Generation, response);
                latestRequest = retry;

                // A 401 with a token that was just refreshed means the server no longer accepts
                // this session, so it is signed out rather than retried again.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    RevokeSession(session.Generation);
            }
        }

        // Honour 429: wait the interval the server asked for - capped at one minute so a bad
        // header value cannot wedge a call - then retry once and let the caller handle whatever
        // comes back.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // If Retry-After is absent, the wait is 5 s. A delta of 120 s becomes 60, a delta of 0
            // becomes 1, and a date already in the past also becomes 1.
            var wait = 5;
            if (response.Headers.RetryAfter?.Delta is { } delta) wait = (int)Math.Clamp(delta.TotalSeconds, 1, 60);
            else if (response.Headers.RetryAfter?.Date is { } date)
                wait = (int)Math.Clamp((date - DateTimeOffset.UtcNow).TotalSeconds, 1, 60);

            await Task.Delay(TimeSpan.FromSeconds(wait), ct);
            RequireSession(session.Generation, response);
            // latestRequest is cloned, so a request already retried after a refresh keeps its
            // body, and the header set below uses the current token.
            var retry = await CloneRequest(latestRequest);
            // The token is read again after the delay, because a refresh by another call during
            // the wait would make the captured one stale.
            var current = _tokens.CaptureSession();
            RequireSession(session.Generation, response);
            if (auth) retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.AccessToken);
            response.Dispose();
            response = await _http.SendAsync(retry, ct);
            RequireSession(session.Generation, response);
        }

        return response;
    }

    private async Task<string?> TryRefreshAsync(long generation, string? previousAccessToken, CancellationToken ct)
    {
        // Refreshes are serialized. Concurrent 401s queue here, and after the first refresh the
        // others return the new token without another round trip.
        await _refreshLock.WaitAsync(ct);
        try
        {
            var session = _tokens.CaptureSession();
            RequireSession(generation);
            // A different access token means someone else refreshed while this caller waited, so
            // that token is reused. The refresh token may already have been rotated.
            if (session.AccessToken != previousAccessToken) return session.AccessToken;
            if (session.RefreshToken is null) return null;

            var json = JsonSerializer.Serialize(new { refresh_token = session.RefreshToken });
            using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/v1/auth/refresh")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            // The refresh request goes straight to HttpClient, not through SendCoreAsync, so a 401
            // here cannot start a refresh of its own.
            using var response = await _http.SendAsync(request, ct);
            RequireSession(generation);
            if (!response.IsSuccessStatusCode)
            {
                // ONLY an auth refusal evidences a revoked/expired session - so sign out only
                // then, never on a 5xx, a deploy blip (502/settle), a throttle, or a captive
                // portal: evicting a paying user's login on a transient would be catastrophic.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    Logger.Warn($"Refresh token rejected ({(int)response.StatusCode}), clearing session");
                    RevokeSession(generation);
                }
                else
                {
                    Logger.Warn($"Token refresh failed with HTTP {(int)response.StatusCode}, keeping tokens");
                }
                return null;
            }

            var body = await response.Content.ReadAsStringAsync(ct);
            RequireSession(generation);
            var result = JsonSerializer.Deserialize<TokenPair>(body);
            // A success with no access token leaves the session as it is; the caller gets null and
            // returns the original 401.
            if (result is null || string.IsNullOrEmpty(result.AccessToken)) return null;

            // Keep the refresh token that authenticated this request unless the server rotated it.
            if (!_tokens.TrySave(generation, result.AccessToken, result.RefreshToken, preserveRefreshTokenIfAbsent: true))
                throw new OperationCanceledException("The sign-in session changed.");

            return result.AccessToken;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Logger.Warn("Token refresh failed: " + ex.Message);
            return null;
        }
        finally
        {
            // Released in finally, so a throw cannot leave later refreshes blocked.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Pass the response in flight, if there is one, so it is disposed before the throw and its
    /// connection is not left held.
    /// </summary>
    private void RequireSession(long generation, HttpResponseMessage? response = null)
    {
        if (_tokens.SessionGeneration == generation) return;
        response?.Dispose();
        throw new OperationCanceledException("The sign-in session changed.");
    }

    private void AdoptLoginResponse(long generation, LoginResponse response, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        RequireSession(generation);
        // A 2FA step must bring a temp token and no tokens. Anything else is refused as a bad
        // gateway rather than half-saved, and nothing is stored until the second step.
        if (response.Requires2fa)
        {
            if (string.IsNullOrWhiteSpace(response.TempToken) ||
                response.AccessToken is not null || response.RefreshToken is not null)
                throw new ApiException("Invalid sign-in response. Please sign in again.", HttpStatusCode.BadGateway);
            return;
        }
        SaveLogin(generation, response.AccessToken, response.RefreshToken, ct);
    }

    private void SaveLogin(long generation, string? accessToken, string? refreshToken, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Both tokens are required; a pair with one missing is never saved.
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken))
            throw new ApiException("Invalid sign-in response. Please sign in again.", HttpStatusCode.BadGateway);
        if (!_tokens.TrySave(generation, accessToken, refreshToken))
            throw new OperationCanceledException("The sign-in session changed.");
    }

    private void RevokeSession(long generation)
    {
        // TryClear takes the generation, so only the session that failed is cleared. The event
        // runs only through TryClear's callback.
        _tokens.TryClear(generation, () => SessionRevoked?.Invoke());
    }

    private static async Task<HttpRequestMessage> CloneRequest(HttpRequestMessage original)
    {
        // The method, URI and headers are copied. The body is re-read as text and always re-sent
        // as UTF-8 JSON, which holds for every request this class builds.
        var clone = new HttpRequestMessage(original.Method, original.RequestUri);
        if (original.Content is not null)
        {
            var body = await original.Content.ReadAsStringAsync();
            clone.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        foreach (var header in original.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

        return clone;
    }

    /// <summary>
    /// Only the refresh lock is disposed. The shared HttpClient outlives every instance.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _refreshLock.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Used only for error bodies, so a non-JSON or empty body gives null and the caller falls back
    /// to the HTTP status text.
    /// </summary>
    private static T? TryParse<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json); }
        catch { return null; }
    }
}
