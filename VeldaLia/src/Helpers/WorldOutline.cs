using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace VeldaLia.Helpers;

/// <summary>
/// Country shapes from <see cref="WorldGeo"/> in flat map units: one unit per degree of
/// longitude, the origin at the world's top-left corner (180°W, <see cref="WorldGeo.MaxLat"/>°N).
/// </summary>
public static class WorldOutline
{
    private const double UnitsPerRadian = 180.0 / Math.PI;

    private static readonly Dictionary<string, Geometry> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static double WorldWidth => (WorldGeo.WorldRight - WorldGeo.WorldLeft) * UnitsPerRadian;

    public static double WorldHeight => (WorldGeo.WorldBottom - WorldGeo.WorldTop) * UnitsPerRadian;

    /// <summary>Bounds of the country's main landmass; <see cref="Rect.Empty"/> for an unknown code.</summary>
    public static Rect CountryBox(string? code)
    {
        if (WorldGeo.Instance.Find(code ?? "") is not { } country || country.Box.IsEmpty) return Rect.Empty;
        var box = country.Box;
        return new Rect(ToMap(box.Left, box.Top), ToMap(box.Right, box.Bottom));
    }

    /// <summary>The country's filled outline, or null for an unknown code.</summary>
    public static Geometry? CountryGeometry(string? code)
    {
        if (WorldGeo.Instance.Find(code ?? "") is not { } country) return null;
        lock (Cache)
        {
            if (Cache.TryGetValue(code!.Trim(), out var cached)) return cached;
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                foreach (var ring in country.DetailRings)
                {
                    ctx.BeginFigure(ToMap(ring[0], ring[1]), isFilled: true, isClosed: true);
                    for (int i = 2; i + 1 < ring.Length; i += 2)
                        ctx.LineTo(ToMap(ring[i], ring[i + 1]), isStroked: true, isSmoothJoin: false);
                }
            }
            geometry.Freeze();
            return Cache[code.Trim()] = geometry;
        }
    }

    private static Point ToMap(double lonRad, double mercY)
        => new((lonRad - WorldGeo.WorldLeft) * UnitsPerRadian, (mercY - WorldGeo.WorldTop) * UnitsPerRadian);
}

/// <summary>A country's outline for the country-shape converter; empty for an unknown code.</summary>
public static class CountryOutline
{
    public static Geometry GetGeometry(string code) => WorldOutline.CountryGeometry(code) ?? Geometry.Empty;
}
