using System.Text.Json;

namespace VeldaLia.Core;

/// <summary>
/// Reads the body of a refused heartbeat. The API answers with its error shape,
/// <c>{"error": "message", "code": "machine_code"}</c>: 402/403 for a lapsed plan or a seat taken,
/// 404 for a session that is gone, with a code when the server ended it on purpose.
/// </summary>
public static class HeartbeatRefusal
{
    public const string DeviceReplacedCode = "device_replaced";

    /// <summary>The codes a 404 carries when the server ended the session rather than lost it.</summary>
    private static readonly HashSet<string> EndedCodes = new(StringComparer.Ordinal)
    {
        "session_ended", "session_replaced", DeviceReplacedCode
    };

    /// <summary>The server's message for a 402/403 refusal, or null when the body has none.</summary>
    public static string? RefusalReason(string? body) => Read(body).Error;

    /// <summary>True when the refusal says another device took this seat.</summary>
    public static bool IsDeviceReplaced(string? body) => Read(body).Code == DeviceReplacedCode;

    /// <summary>
    /// Why a 404 ended the session, or null for a plain 404 (the server lost it, and a reconnect
    /// may get it back).
    /// </summary>
    public static string? EndedReason(string? body)
    {
        var (error, code) = Read(body);
        if (code is null || !EndedCodes.Contains(code)) return null;
        return error ?? "The session was ended by the server";
    }

    /// <summary>
    /// Whether a free account's one slot is gone, from the heartbeat's status and body: the reason
    /// to show, or null while the slot is still held (or the answer says nothing either way).
    /// </summary>
    public static string? FreeSlotLost(int status, string? body) => status switch
    {
        402 or 403 => RefusalReason(body) ?? "Your free session is in use on another device",
        404 => EndedReason(body),
        _ => null,
    };

    private static (string? Error, string? Code) Read(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);
            return (Text(doc.RootElement, "error"), Text(doc.RootElement, "code"));
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
}
