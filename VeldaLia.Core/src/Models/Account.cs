using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>GET /account.</summary>
public record AccountInfo
{
    [JsonPropertyName("email")] public string Email { get; init; } = "";
    [JsonPropertyName("dravetra_plan")] public string? DravetraPlan { get; init; }
    [JsonPropertyName("has_active_access")] public bool HasActiveAccess { get; init; }
    [JsonPropertyName("vpn_access")] public bool? VpnAccess { get; init; }
    [JsonPropertyName("has_recovery")] public bool HasRecovery { get; init; }
    [JsonPropertyName("is_free_tier")] public bool IsFreeTier { get; init; }
    /// <summary>"superadmin" opens the admin console.</summary>
    [JsonPropertyName("role")] public string? Role { get; init; }
    [JsonPropertyName("totp_active")] public bool TotpActive { get; init; }
    [JsonPropertyName("settings")] public AccountSettings? Settings { get; init; }
    [JsonPropertyName("subscription")] public AccountSubscription? Subscription { get; init; }
}

/// <summary>
/// The account's synced settings. Keys are camelCase like the bodies PUT /account/settings is sent
/// (dnsBlockingEnabled, favouriteServerIds), so an edited copy can be sent back as it is.
/// </summary>
public class AccountSettings
{
    [JsonPropertyName("autoConnect")] public bool AutoConnect { get; set; }
    /// <summary>"always" or "wifi"; empty when auto-connect is off.</summary>
    [JsonPropertyName("autoConnectMode")] public string? AutoConnectMode { get; set; }
    [JsonPropertyName("favouriteServerIds")] public List<string>? FavoriteServers { get; set; }
    [JsonPropertyName("killSwitchEnabled")] public bool KillSwitchEnabled { get; set; }
    [JsonPropertyName("trafficPaddingEnabled")] public bool TrafficPaddingEnabled { get; set; }
    [JsonPropertyName("obfuscationEnabled")] public bool ObfuscationEnabled { get; set; }
    [JsonPropertyName("dnsBlockingEnabled")] public bool DnsBlockingEnabled { get; set; }
    [JsonPropertyName("customDnsServer")] public string? CustomDnsServer { get; set; }
    [JsonPropertyName("splitTunnelEnabled")] public bool SplitTunnelEnabled { get; set; }
    /// <summary>"include" or "exclude".</summary>
    [JsonPropertyName("splitTunnelMode")] public string? SplitTunnelMode { get; set; }
}

/// <summary>The account's subscription as GET /account reports it.</summary>
public record AccountSubscription(
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("current_period_end")] DateTime? CurrentPeriodEnd = null,
    [property: JsonPropertyName("cancel_at_period_end")] bool CancelAtPeriodEnd = false);

/// <summary>GET /billing/status. Status "active" or "trialing" counts as paid.</summary>
public record BillingStatus(
    [property: JsonPropertyName("plan")] string? Plan = null,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("current_period_end")] DateTime? CurrentPeriodEnd = null,
    [property: JsonPropertyName("cancel_at_period_end")] bool CancelAtPeriodEnd = false);

/// <summary>POST /billing/stripe/checkout: the hosted checkout page.</summary>
public record CheckoutResponse([property: JsonPropertyName("url")] string? Url);

/// <summary>POST /account/devices/signout-all.</summary>
public record SignOutAllResponse(
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("sessions_revoked")] int SessionsRevoked = 0);

/// <summary>POST /account/totp/setup: the secret and its otpauth:// URI.</summary>
public record TotpSetupResponse(
    [property: JsonPropertyName("secret")] string Secret,
    [property: JsonPropertyName("uri")] string Uri);

/// <summary>One device signed in to the account; PublicKey is its WireGuard key.</summary>
public record DeviceInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("public_key")] string? PublicKey = null,
    [property: JsonPropertyName("is_connected")] bool IsConnected = false,
    [property: JsonPropertyName("last_seen")] string? LastSeen = null);

/// <summary>GET /account/devices. Limit is null when the plan sets none.</summary>
public record DevicesResponse(
    [property: JsonPropertyName("devices")] List<DeviceInfo>? Devices = null,
    [property: JsonPropertyName("limit")] int? Limit = null);

/// <summary>One registered passkey.</summary>
public record PasskeyInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

/// <summary>GET /account/webauthn/credentials.</summary>
public record PasskeysResponse(
    [property: JsonPropertyName("credentials")] List<PasskeyInfo> Credentials,
    [property: JsonPropertyName("limit")] int Limit);
