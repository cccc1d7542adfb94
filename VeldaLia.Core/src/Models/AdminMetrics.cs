using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>GET /admin/metrics: totals and their breakdowns.</summary>
public record MetricsSummary(
    [property: JsonPropertyName("downloads_total")] int DownloadsTotal = 0,
    [property: JsonPropertyName("version_checks_total")] int VersionChecksTotal = 0,
    [property: JsonPropertyName("by_platform")] List<MetricsPlatformStat>? ByPlatform = null,
    [property: JsonPropertyName("recent_days")] List<MetricsDayStat>? RecentDays = null);

/// <summary>One abuse report from a node; Severity is "critical", "high", "medium" or "low".</summary>
public record AbuseEvent(
    [property: JsonPropertyName("node_id")] string NodeId,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("timestamp")] DateTimeOffset Timestamp);

/// <summary>GET /admin/abuse.</summary>
public record AbuseResponse(
    [property: JsonPropertyName("abuse_events")] List<AbuseEvent>? AbuseEvents = null);
