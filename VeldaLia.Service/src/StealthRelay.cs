/*
 * Carries datagrams between a loopback UDP socket and a WebSocket connection over TLS to a remote
 * node. StartAsync parses the endpoint, connects, authenticates TLS, sends the HTTP upgrade and
 * binds the UDP socket, all under one deadline. Start then launches an uplink pump, a downlink
 * pump and a silence probe. The uplink pump records the local sender so the downlink pump knows
 * where to send payloads back. Every frame write goes through _writeGate because the pumps and the
 * probe share the TLS stream and one scratch buffer. Stop, Fail and DisposeAsync all reach
 * Release, which cancels and closes the sockets so that blocked reads return.
 */
using System.Buffers;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using VeldaLia.Core;

namespace VeldaLia.Services;

/// <summary>
/// Stealth mode's user-mode local UDP relay for Windows. It exposes only a
/// loopback UDP endpoint and forwards datagrams to one node over a
/// TLS/WebSocket uplink. The WireGuard tunnel dials this relay.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class StealthRelay : IAsyncDisposable
{
    /// <summary>
    /// Size of the pumps' buffers, room for the largest datagram.
    /// </summary>
    private const int BufferSize = 65535;
    /// <summary>
    /// Default for StartAsync's handshakeTimeoutMs, one budget covering the TCP connect, the TLS
    /// handshake and the upgrade together.
    /// </summary>
    private const int HandshakeTimeoutMs = 8000;
    /// <summary>
    /// WebSocket opcodes from RFC 6455. The downlink pump has no default case, so any other opcode,
    /// such as text or continuation, is read and ignored.
    /// </summary>
    private const byte BinaryOpcode = 2;
    private const byte CloseOpcode = 8;
    private const byte PingOpcode = 9;
    private const byte PongOpcode = 10;

    private readonly Socket _udp;
    private readonly SslStream _tls;
    /// <summary>
    /// The NetworkStream under _tls was created with ownsSocket false, so this socket is only
    /// closed by its own Dispose in Release.
    /// </summary>
    private readonly Socket _tcp;
    /// <summary>
    /// Cancelled by Release; stops the two pumps and the probe loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Shared by every frame writer, so it may only be touched while holding _writeGate. The
    /// extra bytes leave room for the longest frame header on top of the largest payload.
    /// </summary>
    private readonly byte[] _sendScratch = new byte[BufferSize + WebSocketFrame.MaxHeaderLength];
    private readonly string _description;
    private readonly Func<bool> _networkAvailable;
    private readonly TimeSpan _probeIdle;
    private readonly TimeSpan _probeResponse;
    /// <summary>
    /// Written by the uplink pump on every datagram and read by the downlink pump. It stays null
    /// until the first datagram arrives, and binary frames from the node are dropped until then.
    /// </summary>
    private EndPoint? _wireGuardEndpoint;
    /// <summary>
    /// _pumpsEnded completes as soon as either pump finishes, not both.
    /// </summary>
    private Task? _udpPump, _wsPump, _pumpsEnded;
    /// <summary>
    /// 0 while running, 1 once Stop ran. Only Stop sets it, so a relay released through Fail keeps
    /// it at 0.
    /// </summary>
    private int _stopped;
    /// <summary>
    /// Tick count in milliseconds of the last frame from the node. It starts at construction time,
    /// so the probe's first idle interval is measured from then.
    /// </summary>
    private long _lastFrameTicks = Environment.TickCount64;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting FirstFrame is not executed inline on the
    /// downlink pump.
    /// </summary>
    private readonly TaskCompletionSource _firstFrame =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private StealthRelay(Socket udp, Socket tcp, SslStream tls, int localPort, string describe,
        Func<bool> networkAvailable, TimeSpan probeIdle, TimeSpan probeResponse)
    {
        _udp = udp;
        _tcp = tcp;
        _tls = tls;
        LocalEndpoint = $"127.0.0.1:{localPort}";
        _description = describe;
        _networkAvailable = networkAvailable;
        _probeIdle = probeIdle;
        _probeResponse = probeResponse;
    }

    public string LocalEndpoint { get; }
    /// <summary>
    /// False before Start, after Stop, and once either pump has completed.
    /// </summary>
    public bool IsRunning => _stopped == 0 && _udpPump?.IsCompleted == false && _wsPump?.IsCompleted == false;

    /// <summary>Completes when either pump ended on its own (tunnel down, socket error).</summary>
    public Task Completion => _pumpsEnded ?? Task.CompletedTask;

    /// <summary>True once <see cref="Stop"/> ran. Completion also fires for self-exits, where this stays false.</summary>
    public bool StoppedByUs => Volatile.Read(ref _stopped) != 0;

    /// <summary>Completes when the first frame arrives from the node.</summary>
    public Task FirstFrame => _firstFrame.Task;

    /// <summary>
    /// Returns null when the endpoint does not parse, when the handshake deadline expires, or on
    /// any other failure. An OperationCanceledException is rethrown only when the caller's own
    /// token was cancelled. Every failure path disposes whatever sockets and streams were created.
    /// </summary>
    public static async Task<StealthRelay?> StartAsync(string obfuscationUrl, int wireGuardPort, string sni,
        int localPort, CancellationToken ct, int handshakeTimeoutMs = HandshakeTimeoutMs, X509ChainPolicy? chainPolicy = null,
        Func<bool>? networkAvailable = null, TimeSpan? probeIdle = null, TimeSpan? probeResponse = null)
    {
        ArgumentNullException.ThrowIfNull(obfuscationUrl);
        if (!TryParseAuthority(obfuscationUrl, out var host, out var port))
        {
            Logger.Warn($"Stealth: cannot parse the obfuscation endpoint '{obfuscationUrl}'");
            return null;
        }

        Socket? tcp = null;
        SslStream? tls = null;
        Socket? udp = null;
        // Wall-clock on the whole handshake, so a node that accepts the
        // connection and then stalls cannot hold the caller up.
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct);
        handshake.CancelAfter(handshakeTimeoutMs);
        try
        {
            // IPv4 only; host may be a name that ConnectAsync resolves.
            tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await tcp.ConnectAsync(host, port, handshake.Token);
            // leaveInnerStreamOpen is false, so disposing tls also closes the NetworkStream, but
            // not tcp itself.
            tls = new SslStream(new NetworkStream(tcp, ownsSocket: false), leaveInnerStreamOpen: false);
            await tls.AuthenticateAsClientAsync(TlsOptions(sni, chainPolicy), handshake.Token);
            // Carries wireGuardPort to the node inside the token of the upgrade request.
            await SendUpgradeAsync(tls, host, port, wireGuardPort, handshake.Token);

            udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // SIO_UDP_CONNRESET, switched off.
            udp.IOControl(unchecked((int)0x9800000C), new byte[4], null);
            // Bound only after the upgrade succeeded. If localPort is already taken, Bind throws
            // and the general catch returns null.
            udp.Bind(new IPEndPoint(IPAddress.Loopback, localPort));

            var describe = $"{host}:{port} (outer TLS verified against {sni})";
            var relay = new StealthRelay(udp, tcp, tls, localPort,
                describe, networkAvailable ?? (() => true),
                probeIdle ?? StealthFailClosedPolicy.TransportProbeIdleInterval,
                probeResponse ?? StealthFailClosedPolicy.TransportProbeResponseTimeout);
            relay.Start(wireGuardPort);
            Logger.Info($"Stealth: relay up to {describe}, local {relay.LocalEndpoint} -> 127.0.0.1:{wireGuardPort}");
            return relay;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            udp?.Dispose();
            tls?.Dispose();
            tcp?.Dispose();
            throw;
        }
        catch (OperationCanceledException)
        {
            udp?.Dispose();
            tls?.Dispose();
            tcp?.Dispose();
            Logger.Warn($"Stealth: {host}:{port} did not complete the WebSocket handshake in {handshakeTimeoutMs}ms");
            return null;
        }
        catch (Exception ex)
        {
            udp?.Dispose();
            tls?.Dispose();
            tcp?.Dispose();
            Logger.Warn($"Stealth: relay to {host}:{port} failed, {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// _pumpsEnded is assigned before the probe starts. The probe task is not kept; it ends through
    /// _cts cancellation or through its own return after Fail.
    /// </summary>
    private void Start(int wireGuardPort)
    {
        _udpPump = Task.Run(() => PumpUdpToWebSocketAsync(_cts.Token));
        _wsPump = Task.Run(() => PumpWebSocketToUdpAsync(wireGuardPort, _cts.Token));
        _pumpsEnded = Task.WhenAny(_udpPump, _wsPump);
        Task.Run(() => ProbeSilentRelayAsync(_cts.Token));
    }

    /// <summary>
    /// Detects a relay that has gone silent. After the idle interval without any
    /// frame from the node a ping is sent; any frame afterwards, payload or pong,
    /// counts as an answer. If nothing arrives within the response timeout the
    /// relay fails, unless the delay looks like a wake from sleep, which earns one
    /// more probe. While the network is unavailable no verdict is taken.
    /// </summary>
    private async Task ProbeSilentRelayAsync(CancellationToken ct)
    {
        // Tick at which the outstanding ping was sent, or null when no ping is awaiting an answer.
        long? probeSentAt = null;
        var wakeGraceUsed = false;
        var wait = _probeIdle;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Planned wake time. Its distance from the actual wake is the lateness that the
                // wake-grace policy judges.
                var deadline = Environment.TickCount64 + (long)wait.TotalMilliseconds;
                await Task.Delay(wait, ct);
                var now = Environment.TickCount64;
                var heard = Volatile.Read(ref _lastFrameTicks);
                // A frame at or after the ping tick counts as the answer and clears the probe
                // state.
                if (probeSentAt is { } sent && heard >= sent)
                {
                    probeSentAt = null;
                    wakeGraceUsed = false;
                }
                // An unavailable network drops any outstanding probe, so the response timeout
                // starts over once the network returns.
                if (!_networkAvailable())
                {
                    probeSentAt = null;
                    wakeGraceUsed = false;
                    wait = _probeIdle;
                    continue;
                }
                if (probeSentAt is { } pinged)
                {
                    // Example: response timeout 10 s, ping at tick 1000, now 4000, so 7 s remain
                    // and the loop waits again.
                    var remaining = _probeResponse - TimeSpan.FromMilliseconds(now - pinged);
                    if (remaining > TimeSpan.Zero)
                    {
                        wait = remaining;
                        continue;
                    }
                    // The grace can be used once per probe cycle, because wakeGraceUsed is reset
                    // only after an answer or while the network is unavailable.
                    if (StealthFailClosedPolicy.AllowsTransportProbeWakeGrace(TimeSpan.FromMilliseconds(now - deadline), wakeGraceUsed))
                    {
                        wakeGraceUsed = true;
                        probeSentAt = now;
                        SendProbe(ct);
                        wait = _probeResponse;
                        continue;
                    }
                    Fail($"no frame within {_probeResponse.TotalSeconds:0}s of a probe");
                    return;
                }
                // Example: idle interval 30 s and last frame 20 s ago gives 10 s more wait before
                // a ping.
                var quiet = _probeIdle - TimeSpan.FromMilliseconds(now - heard);
                if (quiet > TimeSpan.Zero)
                {
                    wait = quiet;
                    continue;
                }
                probeSentAt = now;
                SendProbe(ct);
                wait = _probeResponse;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Fire and forget, so a slow write does not delay the probe loop. Task.Run gets
    /// CancellationToken.None so the task always starts, while ct still cancels waiting for the
    /// gate and the write.
    /// </summary>
    private void SendProbe(CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _writeGate.WaitAsync(ct);
                try
                {
                    await WebSocketFrame.WriteAsync(_tls, PingOpcode, ReadOnlyMemory<byte>.Empty,
                        _sendScratch, ct);
                }
                finally
                {
                    _writeGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Fail($"probe send failed, {ex.GetType().Name}");
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Returns early after Stop or after an earlier Release. It does not set _stopped, so
    /// StoppedByUs stays false for this exit.
    /// </summary>
    private void Fail(string reason)
    {
        if (Volatile.Read(ref _stopped) != 0 || _cts.IsCancellationRequested)
            return;
        Logger.Warn($"Stealth: {_description} stopped responding, {reason}");
        Release();
    }

    private async Task PumpUdpToWebSocketAsync(CancellationToken ct)
    {
        var buffer = new byte[BufferSize];
        // Only a template that gives ReceiveFromAsync the address family; the actual sender comes
        // back in the result.
        var from = new IPEndPoint(IPAddress.Loopback, 0);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var received = await _udp.ReceiveFromAsync(buffer.AsMemory(), SocketFlags.None, from, ct);
                // Zero-length datagrams are skipped rather than sent as empty frames.
                if (received.ReceivedBytes <= 0)
                    continue;
                // Keeps the most recent sender, so if the tunnel's source port changes the
                // downlink follows it.
                _wireGuardEndpoint = received.RemoteEndPoint;
                await _writeGate.WaitAsync(ct);
                try
                {
                    await WebSocketFrame.WriteAsync(_tls, BinaryOpcode,
                        buffer.AsMemory(0, received.ReceivedBytes), _sendScratch, ct);
                }
                finally
                {
                    _writeGate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (_stopped == 0)
        {
            Logger.Warn($"Stealth: uplink to {_description} stopped, {ex.GetType().Name}: {ex.Message}");
        }
    }

    private async Task PumpWebSocketToUdpAsync(int wireGuardPort, CancellationToken ct)
    {
        var payload = new byte[BufferSize];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // ReadAsync fills payload; only the first frame.Length bytes are valid for this
                // frame.
                var frame = await WebSocketFrame.ReadAsync(_tls, payload, ct);
                // Every frame, including pongs and ignored opcodes, refreshes the silence timer
                // and answers an outstanding probe.
                Volatile.Write(ref _lastFrameTicks, Environment.TickCount64);
                _firstFrame.TrySetResult();
                switch (frame.Opcode)
                {
                    case BinaryOpcode:
                        // Empty payloads and frames that arrive before any datagram are dropped.
                        if (_wireGuardEndpoint is { } peer && frame.Length > 0)
                            await _udp.SendToAsync(payload.AsMemory(0, frame.Length), SocketFlags.None, peer, ct);
                        break;
                    case PingOpcode:
                        // From the same gate: two writers racing on the TLS stream
                        // can interleave frames and produce nonsense downstream.
                        await _writeGate.WaitAsync(ct);
                        try
                        {
                            // Echoes the ping's payload back in the pong, as RFC 6455 requires.
                            await WebSocketFrame.WriteAsync(_tls, PongOpcode, payload.AsMemory(0, frame.Length), _sendScratch, ct);
                        }
                        finally
                        {
                            _writeGate.Release();
                        }
                        break;
                    // Ending the pump here completes Completion; the sockets are not released by
                    // this path.
                    case CloseOpcode:
                        if (_stopped == 0)
                            Logger.Warn($"Stealth: {_description} closed the WebSocket");
                        return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (_stopped == 0)
        {
            Logger.Warn($"Stealth: downlink from {_description} stopped, {ex.GetType().Name}: {ex.Message}");
        }
    }

    // The node's certificate is verified against the given name, normalized to
    // lower case. An empty name is rejected here rather than at the handshake.
    internal static SslClientAuthenticationOptions TlsOptions(string sni,
        X509ChainPolicy? chainPolicy = null)
    {
        // Example: " Node.Example " becomes "node.example". Only TLS 1.2 and 1.3 are offered, and
        // a null chain policy leaves the platform's default chain validation.
        var normalized = sni.Trim().ToLowerInvariant();
        if (normalized.Length == 0)
            throw new ArgumentException("stealth needs a name to verify the node against", nameof(sni));
        return new SslClientAuthenticationOptions
        {
            TargetHost = normalized,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateChainPolicy = chainPolicy,
        };
    }

    private static async Task SendUpgradeAsync(SslStream tls, string host, int port, int wireGuardPort, CancellationToken ct)
    {
        // Sixteen random bytes, base64 encoded, as RFC 6455 specifies for the key.
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var request =
            $"GET /v1/events HTTP/1.1\r\nHost: {host}:{port}\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
            $"Sec-WebSocket-Key: {key}\r\nSec-WebSocket-Version: 13\r\n" +
            $"Sec-WebSocket-Protocol: v1, authorization.bearer.{BuildJwt(wireGuardPort)}\r\n\r\n";
        await tls.WriteAsync(Encoding.ASCII.GetBytes(request), ct);

        var headers = await ReadHeadersAsync(tls, ct);
        // Only the status line is checked; the other response headers are read and discarded.
        if (!headers.StartsWith("HTTP/1.1 101", StringComparison.Ordinal))
            throw new InvalidOperationException($"node refused the WebSocket upgrade: {headers}");
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the blank line is taken from the TLS stream, where
    /// WebSocket frames follow immediately. Each byte becomes one char, and more than 8192 chars
    /// without a blank line throws. Returns only the status line.
    /// </summary>
    private static async Task<string> ReadHeadersAsync(SslStream tls, CancellationToken ct)
    {
        var headers = new StringBuilder();
        var one = new byte[1];
        while (headers.Length < 8192)
        {
            await tls.ReadExactlyAsync(one, ct);
            headers.Append((char)one[0]);
            if (headers.Length >= 4
                && headers[^4] == '\r' && headers[^3] == '\n' && headers[^2] == '\r' && headers[^1] == '\n')
                return headers.ToString().Split('\r')[0];
        }
        throw new InvalidOperationException("node sent no end of headers");
    }

    /// <summary>
    /// Builds header.payload.signature, each part base64url encoded without padding. The payload
    /// property names are serialized as written, and Total is written as null.
    /// </summary>
    private static string BuildJwt(int wireGuardPort)
    {
        static string B64Url(byte[] raw) =>
            Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var header = B64Url(Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"HS256\"}"));
        var payload = B64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Id = Guid.NewGuid().ToString(),
            Measurement = new { Slot = new { Total = (object?)null } },
            DestIp = "127.0.0.1",
            DestPort = wireGuardPort,
        }));
        // Signed with a throwaway random key.
        using var hmac = new HMACSHA256(RandomNumberGenerator.GetBytes(32));
        var signed = $"{header}.{payload}";
        return $"{signed}.{B64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(signed)))}";
    }

    /// <summary>
    /// Takes host and port off the endpoint with a plain prefix parse, without
    /// <see cref="Uri"/>. The port defaults to 443.
    /// </summary>
    private static bool TryParseAuthority(string url, out string host, out int port)
    {
        host = string.Empty;
        port = 443;
        var rest = url;
        var scheme = rest.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
            rest = rest[(scheme + 3)..];
        rest = rest.Split('/')[0]; // drop any path
        if (rest.Length == 0)
            return false;
        var colon = rest.LastIndexOf(':');
        if (colon > 0 && !int.TryParse(rest[(colon + 1)..], out port))
            return false;
        if (colon > 0)
            rest = rest[..colon];
        host = rest;
        return host.Length > 0 && port is > 0 and <= IPEndPoint.MaxPort;
    }

    /// <summary>
    /// Interlocked.Exchange makes repeated or concurrent calls release the resources once.
    /// </summary>
    public void Stop()
    {
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
            return;
        Release();
    }

    private void Release()
    {
        // _cts may already be disposed when Stop runs after DisposeAsync.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        // Closing the sockets is what actually unblocks a pending ReceiveFromAsync
        // and TLS read; cancellation alone leaves them parked in the kernel.
        _udp.Dispose();
        _tls.Dispose();
        _tcp.Dispose();
    }

    /// <summary>
    /// Waits for the pumps only when this call performed the stop; if Stop or Fail-driven shutdown
    /// already ran, it disposes right away. Pump exceptions are only logged.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        var alreadyStopped = _stopped != 0;
        Stop();
        if (!alreadyStopped)
        {
            foreach (var pump in new[] { _udpPump, _wsPump })
            {
                if (pump is null) continue;
                try { await pump; } catch (Exception ex) { Logger.Info($"Stealth: relay pump ended, {ex.GetType().Name}"); }
            }
        }
        _cts.Dispose();
        _writeGate.Dispose();
    }
}
