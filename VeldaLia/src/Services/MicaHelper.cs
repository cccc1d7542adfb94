/*
 * Applies dark mode, the main-window system backdrop and rounded corners to a window through
 * DwmSetWindowAttribute, passing each value as a 4-byte int by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace VeldaLia.Services;

public static class MicaHelper {
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMSBT_MAINWINDOW = 2;
    private const int DWMWCP_ROUND = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attr, ref int value, int size);

    public static void Apply(nint hwnd, bool useDark = true) {
        // A null handle is a no-op; return codes are not checked, and the empty catch means Apply
        // never throws.
        if (hwnd == IntPtr.Zero) {
            return;
        }
        try {
            int dark = useDark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
            int mainWindow = DWMSBT_MAINWINDOW;
            DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref mainWindow, 4);
            int round = DWMWCP_ROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
        } catch { }
    }
}
