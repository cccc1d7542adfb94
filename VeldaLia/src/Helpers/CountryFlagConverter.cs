/*
 * Maps a country code to a flag image for WPF bindings. Input is trimmed and upper-cased, and
 * anything that is not exactly two ASCII letters gets a drawn globe. Valid codes load a bundled
 * PNG once and share it through a static cache guarded by a lock. ConvertBack does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VeldaLia.Helpers;

public sealed class CountryFlagConverter : IValueConverter
{
    private static readonly Dictionary<string, ImageSource> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ImageSource Unknown = CreateGlobe();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var code = (value as string)?.Trim().ToUpperInvariant();
        // For example, " de " becomes "DE" and passes, while "D1", "USA" or null return the globe.
        if (code is not { Length: 2 } || code[0] is < 'A' or > 'Z' || code[1] is < 'A' or > 'Z')
            return Unknown;

        lock (Cache)
        {
            if (Cache.TryGetValue(code, out var cached)) return cached;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // Flag art is bundled as Assets/CountryFlags/<CODE>.png.
                bitmap.UriSource = new Uri($"pack://application:,,,/VeldaLia;component/Assets/CountryFlags/{code}.png",
                    UriKind.Absolute);
                // OnLoad decodes during EndInit, so a missing PNG fails inside this try and is not
                // cached, letting later calls retry it.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Frozen, the one cached bitmap can be shared by every binding and can't be
                // changed by them.
                bitmap.Freeze();
                return Cache[code] = bitmap;
            }
            catch (IOException)
            {
                // No flag art for this code (e.g. XX unknown). Fall back to
                // globe and keep trying later codes.
                return Unknown;
            }
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>Fallback flag when the chosen country has no bundled PNG.</summary>
    private static ImageSource CreateGlobe()
    {
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            // A 24x24 box centred on (12,12) holds the outer circle, a narrow meridian ellipse and
            // the equator line.
            var pen = new Pen(Brushes.SlateGray, 1.4);
            dc.DrawEllipse(null, pen, new Point(12, 12), 9, 9);
            dc.DrawEllipse(null, pen, new Point(12, 12), 4, 9);
            dc.DrawLine(pen, new Point(3, 12), new Point(21, 12));
        }
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}
