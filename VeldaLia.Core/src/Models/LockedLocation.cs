/*
 * Immutable record pairing a location with its city, serialized by System.Text.Json under the
 * lowercase keys "location" and "city".
 */
using System.Text.Json.Serialization;

namespace VeldaLia.Models;

public record LockedLocation(
    [property: JsonPropertyName("location")]
    string Location,
    [property: JsonPropertyName("city")] string City
);
