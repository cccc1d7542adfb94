/*
 * Immutable records map snake_case JSON fields onto audit log entries, a wrapper list of them, and
 * per-platform and per-day download and version-check counts. They only carry data and do no
 * validation.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VeldaLia.Models
{
    /// <summary>
    /// The target, details and timestamp fields default to null, so JSON that lacks them still
    /// deserializes. CreatedAt stays a raw string.
    /// </summary>
    public record AdminAuditLog(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("actor_id")] string ActorId,
        [property: JsonPropertyName("action")] string Action,
        [property: JsonPropertyName("target_type")] string? TargetType = null,
        [property: JsonPropertyName("target_id")] string? TargetId = null,
        [property: JsonPropertyName("details")] string? Details = null,
        [property: JsonPropertyName("created_at")] string? CreatedAt = null);

    /// <summary>
    /// AuditLogs is null, not an empty list, when "audit_logs" is absent.
    /// </summary>
    public record AdminAuditResponse(
        [property: JsonPropertyName("audit_logs")] List<AdminAuditLog>? AuditLogs = null);

    public record MetricsPlatformStat(
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("downloads")] int Downloads,
        [property: JsonPropertyName("version_checks")] int VersionChecks);

    /// <summary>
    /// Day is kept as an unparsed string, unlike the int counters.
    /// </summary>
    public record MetricsDayStat(
        [property: JsonPropertyName("day")] string Day,
        [property: JsonPropertyName("downloads")] int Downloads,
        [property: JsonPropertyName("version_checks")] int VersionChecks);
}
