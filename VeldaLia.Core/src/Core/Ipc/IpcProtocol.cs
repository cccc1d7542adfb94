using System.Buffers.Binary;
using System.Text.Json;

namespace VeldaLia.Core.Ipc;

/// <summary>The requests the client sends to the service on the "VeldaLia" pipe.</summary>
public enum IpcOp
{
    Connect,
    Disconnect,
    CancelConnect,
    ArmSwitchGuard,
    DisableKillSwitch,
    MeasureLatency,
    GetHandshakeAge,
    GetStatus,
    RestartObfuscation,
    SetSplitTunnelApps
}

public sealed class IpcRequest
{
    public IpcOp Op { get; set; }
    public string? WgConfig { get; set; }
    public string? WgEndpoint { get; set; }
    public bool KillSwitch { get; set; }
    public string? ObfuscationEndpoint { get; set; }
    public string? ObfuscationSni { get; set; }
    public bool HoldKillSwitchOnFailure { get; set; }
    public bool ObfuscationEnabled { get; set; }
    public bool TrafficPaddingEnabled { get; set; }
    public bool AllowLan { get; set; }
    public List<string> SplitTunnelApps { get; set; } = new();
    public bool SplitTunnelAppsEnabled { get; set; }
    public string? ConnectionId { get; set; }
    public string? ControlToken { get; set; }
    public bool ReleaseKillSwitch { get; set; }
}

public sealed class IpcResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public IpcStatus? Status { get; set; }
    public int? HandshakeAgeSeconds { get; set; }

    public static IpcResponse Fail(string error) => new() { Ok = false, Error = error };
}

public sealed class IpcStatus
{
    public bool IsRunning { get; set; }
    public bool KillSwitchActive { get; set; }
    public string? TunnelAddress { get; set; }
    public int? LatencyMs { get; set; }
    public string? SessionEndedReason { get; set; }
    public bool SessionEndedByAnotherDevice { get; set; }
    /// <summary>The split-tunnel driver: its package present, the driver loaded, its last error.</summary>
    public bool SplitTunnelAvailable { get; set; }
    public bool SplitTunnelLoaded { get; set; }
    public string? SplitTunnelError { get; set; }
}

/// <summary>
/// One message on the pipe: a 4-byte little-endian length, then that many bytes of UTF-8 JSON.
/// Both ends are this project's, so the format is its own.
/// </summary>
public static class IpcProtocol
{
    /// <summary>A Connect carries a whole config and the app list; anything larger is refused.</summary>
    public const int MaxMessageBytes = 1 << 20;

    public static async Task WriteMessageAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Returns null when the other end closed before a whole message arrived.</summary>
    public static async Task<T?> ReadMessageAsync<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactlyAsync(stream, header, ct).ConfigureAwait(false)) return default;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > MaxMessageBytes)
            throw new InvalidDataException($"IPC message of {length} bytes refused.");
        var body = new byte[length];
        if (!await ReadExactlyAsync(stream, body, ct).ConfigureAwait(false)) return default;
        return JsonSerializer.Deserialize<T>(body);
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }
}
