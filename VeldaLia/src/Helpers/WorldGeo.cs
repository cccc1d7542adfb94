using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace VeldaLia.Helpers;

/// <summary>
/// World-map geometry loaded from the bundled map resources: a coarse map
/// plus a detailed one whose rings are attached where they carry at least
/// as many points. Country shapes are projected to [longitude in radians,
/// Mercator y] pairs, each with the bounding box of its main landmass.
/// </summary>
internal sealed class WorldGeo
{
    /// <summary>
    /// The map is parsed once on first use. Lazy's default thread safety lets concurrent first
    /// callers share one load.
    /// </summary>
    private static readonly Lazy<WorldGeo> Lazy = new(Load);

    private const string CoarseResource = "world110m.json";
    private const string DetailResource = "countries50m.json";

    /// <summary>
    /// Latitude clip of the Mercator projection, in degrees.
    /// </summary>
    internal const double MaxLat = 84.0;

    /// <summary>
    /// Projected bounds of the world map: longitude ±180° and latitude from
    /// 84°N down to 56°S.
    /// </summary>
    internal static readonly double WorldLeft = -Math.PI;
    internal static readonly double WorldRight = Math.PI;
    internal static readonly double WorldTop = MercY(MaxLat);
    /// <summary>
    /// The map stops at 56°S, so the far south stays out of the world bounds. Shapes are still
    /// clipped only at ±84°.
    /// </summary>
    internal static readonly double WorldBottom = MercY(-56.0);

    /// <summary>Mercator y of a latitude in degrees, clipped to ±<see cref="MaxLat"/>.</summary>
    internal static double MercY(double latDeg)
    {
        var c = Math.Max(-MaxLat, Math.Min(MaxLat, latDeg)) * Math.PI / 180.0;
        // Negated so north is up in screen coordinates. For example, 0° gives 0 and 45° gives
        // about −0.881.
        return -Math.Log(Math.Tan(Math.PI / 4 + c / 2));
    }

    internal static WorldGeo Instance => Lazy.Value;

    internal IReadOnlyDictionary<string, Country> Countries => _countries;

    internal Country? Find(string code)
        => string.IsNullOrWhiteSpace(code) || !_countries.TryGetValue(code.Trim(), out var c) ? null : c;

    private readonly Dictionary<string, Country> _countries = new(StringComparer.OrdinalIgnoreCase);

    private static WorldGeo Load()
    {
        var geo = new WorldGeo();
        // Coarse shapes load first. Detail shapes either refine an existing country or add a
        // country missing from the coarse set.
        foreach (var p in Parse(CoarseResource))
            geo._countries[p.Code] = new Country(p.Rings, p.Box);
        foreach (var p in Parse(DetailResource))
        {
            if (geo._countries.TryGetValue(p.Code, out var existing))
                existing.AttachDetail(p.Rings, p.Box);
            else
                geo._countries[p.Code] = new Country(p.Rings, p.Box);
        }
        return geo;
    }

    private static List<ParsedCountry> Parse(string resourceSuffix)
    {
        var result = new List<ParsedCountry>();
        var assembly = Assembly.GetExecutingAssembly();
        string? name = null;
        // Matched by suffix because manifest resource names carry a namespace prefix. A missing
        // resource yields an empty list, not an error.
        foreach (var n in assembly.GetManifestResourceNames())
            if (n.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase))
            { name = n; break; }
        if (name is null) return result;
        using var stream = assembly.GetManifestResourceStream(name);
        if (stream is null) return result;
        var bytes = new byte[stream.Length];
        int read = 0;
        // Stream.Read may return fewer bytes than asked, so it loops until full or the stream
        // ends.
        while (read < bytes.Length)
        {
            var chunk = stream.Read(bytes, read, bytes.Length - read);
            if (chunk <= 0) break;
            read += chunk;
        }
        var reader = new Utf8JsonReader(bytes.AsSpan(0, read));
        // Coordinates are stored as integers scaled by "scale", defaulting to 10. For example,
        // 1234 with scale 10 is 123.4°. The "scale" key must precede "c", because parsing stops
        // after "c".
        double scale = 10;
        while (reader.Read())
        {
            if (reader.TokenType != JsonTokenType.PropertyName) continue;
            if (reader.ValueTextEquals("scale"))
            {
                reader.Read();
                var value = reader.GetDouble();
                if (value > 0) scale = value;
            }
            else if (reader.ValueTextEquals("c")) { ReadCountries(ref reader, scale, result); break; }
            else { reader.Read(); reader.Skip(); }
        }
        return result;
    }

    /// <summary>Reads {"code": {"r": [ [lon, lat, lon, lat, ...], ... ]}, ...}; Antarctica (AQ) is skipped.</summary>
    private static void ReadCountries(ref Utf8JsonReader reader, double scale, List<ParsedCountry> result)
    {
        reader.Read();
        if (reader.TokenType != JsonTokenType.StartObject) return;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var code = reader.GetString() ?? string.Empty;
            reader.Read(); // country object
            if (reader.TokenType != JsonTokenType.StartObject) { reader.Skip(); continue; }
            var rings = Array.Empty<float[]>();
            Rect box = Rect.Empty;
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                if (reader.ValueTextEquals("r")) rings = ReadRings(ref reader, scale, out box);
                else { reader.Read(); reader.Skip(); }
            }
            // Countries with no usable ring are dropped, which keeps Country.Rings non-empty.
            if (rings.Length != 0 && !string.Equals(code, "AQ", StringComparison.OrdinalIgnoreCase))
                result.Add(new ParsedCountry(code, rings, box));
        }
    }

    /// <summary>Converts scaled rings into projected [lonRad, mercY] pairs.</summary>
    private static float[][] ReadRings(ref Utf8JsonReader reader, double scale, out Rect box)
    {
        var rings = new List<float[]>();
        box = Rect.Empty;
        double best = -1;
        reader.Read(); // rings array
        if (reader.TokenType != JsonTokenType.StartArray) return rings.ToArray();
        var nums = new List<double>(1024);
        while (reader.Read() && reader.TokenType == JsonTokenType.StartArray)
        {
            nums.Clear();
            while (reader.Read() && reader.TokenType == JsonTokenType.Number)
                nums.Add(reader.GetDouble());
            var points = nums.Count / 2;
            // Rings with fewer than 4 points are dropped. An odd trailing number is ignored.
            if (points < 4) continue;
            var ring = new float[points * 2];
            double prevLon = 0;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < points; i++)
            {
                var lon = nums[i * 2] / scale * (Math.PI / 180.0);
                // Example: 179° followed by −179° becomes 181°, so the ring does not streak across
                // the whole map.
                if (i > 0 && Math.Abs(lon - prevLon) > Math.PI) // antimeridian: keep consecutive longitudes on the same lap
                    lon += lon > prevLon ? -2 * Math.PI : 2 * Math.PI;
                prevLon = lon;
                var lat = nums[i * 2 + 1] / scale;
                var y = MercY(lat);
                ring[i * 2] = (float)lon;
                ring[i * 2 + 1] = (float)y;
                if (lon < minX) minX = lon;
                if (lon > maxX) maxX = lon;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            rings.Add(ring);
            // The main landmass is the ring with the largest bounding-box diagonal in projected
            // units, not the ring with the largest area.
            var span = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
            if (span > best)
            {
                best = span;
                box = new Rect(minX, minY, maxX - minX, maxY - minY);
            }
        }
        return rings.ToArray();
    }

    /// <summary>A country's projected rings (mutated only before publication, by
    /// <see cref="Load"/> finishing the build) plus the bounding box of its main
    /// landmass for framing.</summary>
    internal sealed class Country
    {
        internal Country(float[][] rings, Rect box)
        {
            Rings = rings;
            DetailRings = rings;
            Box = box;
        }

        /// <summary>Coarse rings. Never empty.</summary>
        internal float[][] Rings { get; }

        /// <summary>Detailed rings. Falls back to Rings for countries absent
        /// from the detailed bundle.</summary>
        internal float[][] DetailRings { get; private set; }

        /// <summary>Projected bounds of this country's main landmass (detail
        /// rings when available).</summary>
        internal Rect Box { get; private set; }

        internal void AttachDetail(float[][] rings, Rect box)
        {
            // Detail replaces the coarse rings only when it has at least as many points. Otherwise
            // the coarse rings and box stay.
            if (PointCount(rings) < PointCount(Rings)) return;
            DetailRings = rings;
            Box = box;
        }

        private static int PointCount(float[][] rings)
        {
            int n = 0;
            foreach (var r in rings) n += r.Length / 2;
            return n;
        }
    }

    /// <summary>A shape parsed off the JSON stream before the coarse/detail merge.</summary>
    private sealed class ParsedCountry
    {
        internal ParsedCountry(string code, float[][] rings, Rect box)
        {
            Code = code;
            Rings = rings;
            Box = box;
        }

        internal string Code { get; }
        internal float[][] Rings { get; }
        internal Rect Box { get; }
    }
}
