using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using VeldaLia.Models;

namespace VeldaLia.Services;

/// <summary>
/// The tray icon, drawn in code: a ring in the status colour around a filled dot when connected.
/// Each icon is made once and kept, so the pulse timer does not leak icon handles.
/// </summary>
public static class TrayIconRenderer
{
    private const int Size = 32;
    private static readonly Dictionary<(VpnStatus, bool), Icon> Cache = new();
    private static readonly object CacheLock = new();

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>The icon for <paramref name="status"/>; <paramref name="dim"/> is the pulse's faded frame.</summary>
    public static Icon ForStatus(VpnStatus status, bool dim)
    {
        lock (CacheLock)
        {
            if (!Cache.TryGetValue((status, dim), out var icon))
            {
                icon = Draw(status, dim);
                Cache[(status, dim)] = icon;
            }
            return icon;
        }
    }

    private static Icon Draw(VpnStatus status, bool dim)
    {
        var color = status switch
        {
            VpnStatus.Connected => Color.FromArgb(0x22, 0xC5, 0x5E),
            VpnStatus.Connecting or VpnStatus.Disconnecting => Color.FromArgb(0xF5, 0x9E, 0x0B),
            VpnStatus.Blocked => Color.FromArgb(0xEF, 0x44, 0x44),
            _ => Color.FromArgb(0x9C, 0xA3, 0xAF),
        };
        if (dim) color = Color.FromArgb(96, color);

        using var bitmap = new Bitmap(Size, Size);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var ring = new Pen(color, 4f);
            g.DrawEllipse(ring, 3, 3, Size - 7, Size - 7);
            if (status is VpnStatus.Connected or VpnStatus.Blocked)
            {
                using var fill = new SolidBrush(color);
                g.FillEllipse(fill, 10, 10, Size - 20, Size - 20);
            }
        }

        // Icon.FromHandle does not own the handle, so the icon is cloned and the handle freed.
        var handle = bitmap.GetHicon();
        try
        {
            using var borrowed = Icon.FromHandle(handle);
            return (Icon)borrowed.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }
}
