using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using VeldaLia.ViewModels;

namespace VeldaLia.Helpers;

/// <summary>
/// Off unless DRAVETRA_SCREENSHOT_TOOLING is exactly "1". Writing the trigger file in the temp
/// folder then stages a scene and saves a PNG of a window.
/// </summary>
public static class ScreenshotTooling
{
    private static FileSystemWatcher? _watcher;
    private const string TriggerFileName = "dravetra_screenshot_trigger";

    public static void StartIfEnabled()
    {
        if (Environment.GetEnvironmentVariable("DRAVETRA_SCREENSHOT_TOOLING") != "1")
            return;

        var dir = Path.GetTempPath();
        // The watcher filter is the bare trigger name, so other temp files never fire it. Both
        // Created and Changed fire, so rewriting an existing trigger also captures again.
        _watcher = new FileSystemWatcher(dir, TriggerFileName)
        {
            EnableRaisingEvents = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
        };
        _watcher.Created += (_, _) => OnTrigger(dir);
        _watcher.Changed += (_, _) => OnTrigger(dir);
    }

    private static void OnTrigger(string dir)
    {
        var triggerPath = Path.Combine(dir, TriggerFileName);
        // Watcher events arrive off the UI thread. Every window and view-model access is
        // marshalled to the dispatcher, and nothing happens once the application has gone.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                string content;
                // A read that fails, for example while the writer still holds the file, drops this
                // event. The trigger stays in place for the next write event.
                try { content = File.ReadAllText(triggerPath); }
                catch { return; }

                // Trigger format: first non-blank line is the output PNG path, and later lines are
                // options such as "mini" or "key=value". A trigger with no non-blank lines does
                // nothing.
                var lines = content.Split('\n')
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0)
                    .ToArray();
                if (lines.Length == 0) return;

                var outPath = lines[0];
                var options = lines.Skip(1).ToArray();
                bool miniRequested = options.Contains("mini");

                // Decide which window to render now, before staging.
                var window = miniRequested
                    ? (System.Windows.Application.Current as App)?.ShowMiniWindowForTooling()
                    : System.Windows.Application.Current?.MainWindow;

                if (window is null) return;

                // Configuration options
                var theme = Option(options, "theme");
                // The theme is applied before staging and capture, so the rendered frame already
                // uses it.
                if (theme != null)
                    (System.Windows.Application.Current as App)?.SetTheme(theme);

                Stage(Option(options, "state"),
                      Option(options, "panel"),
                      Option(options, "sidebar"));

                // Optional explicit window resize (widthxheight) before capture
                var sizeOption = Option(options, "size");
                if (sizeOption != null)
                {
                    // Size is "WIDTHxHEIGHT", e.g. "900x600". Anything that does not split into
                    // exactly two parsable numbers is ignored and leaves the window size
                    // unchanged.
                    var parts = sizeOption.Split('x');
                    if (parts.Length == 2
                        && double.TryParse(parts[0], out var w)
                        && double.TryParse(parts[1], out var h))
                    {
                        // A maximised window ignores Width and Height, so it is restored to Normal
                        // first.
                        window.WindowState = WindowState.Normal;
                        window.Width = w;
                        window.Height = h;
                    }
                }
                // Forces layout so ActualWidth and ActualHeight reflect the resize and the staged
                // state before rendering.
                window.UpdateLayout();

                // Rendering at 96 DPI makes one device-independent unit equal one pixel, so a
                // 900x600 window gives a 900x600 PNG.
                int pixelWidth = (int)window.ActualWidth;
                int pixelHeight = (int)window.ActualHeight;
                if (pixelWidth <= 0 || pixelHeight <= 0) return;

                var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(window);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = new FileStream(outPath, FileMode.Create))
                    encoder.Save(stream);

                // only delete the trigger once a capture succeeded, so an
                // I/O race on the file can fail one tick without losing it
                try { File.Delete(triggerPath); }
                catch { /* ignore */ }
            }
            catch { /* swallow all errors to prevent automated crashes */ }
        });
    }

    /// <summary>
    /// Value of a `key=value` option in the trigger file, or null.
    /// </summary>
    private static string? Option(string[] options, string key)
    {
        // Ordinal prefix match on "key=". The first matching line wins, so a duplicated key keeps
        // its earliest value.
        var match = options.FirstOrDefault(o => o.StartsWith(key + "=", StringComparison.Ordinal));
        // Everything after "key=" is returned, possibly an empty string. For "size=900x600" the
        // result is "900x600".
        return match?[(key.Length + 1)..];
    }

    /// <summary>
    /// Stage the main window into a specific UI state for documentation
    /// captures. Each option is optional; panel takes "open"/"closed",
    /// sidebar takes "expanded"/"compact", and anything else leaves that
    /// state untouched.
    /// </summary>
    private static void Stage(string? state, string? panel, string? sidebar)
    {
        // Staging always targets the main window's view model, even when the mini window is the
        // one captured.
        var vm = System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;
        if (vm is null) return;

        if (panel == "open" || panel == "closed") vm.IsPanelOpen = panel == "open";
        if (sidebar == "expanded" || sidebar == "compact") vm.IsSidebarCollapsed = sidebar == "compact";

        // canned values for the status bar's connected scene
        if (state is null) return;

        // Every staged state starts from the same logged-in, selected-server baseline. The switch
        // below then only sets what differs.
        vm.IsLoggedIn = true;
        vm.PublicIp = "203.0.113.7";
        vm.SelectedServer = new Models.ServerInfo("de-1", "DE", "Berlin", 0.18, 42, true, false, true);
        vm.IsReestablishing = false;
        vm.KillSwitchActive = false;

        switch (state)
        {
            case "connected":
                vm.VpnStatus = Models.VpnStatus.Connected;
                vm.ConnectedServer = vm.SelectedServer;
                vm.Latency = "18 ms";
                vm.Protocol = "WireGuard";
                vm.ConnectionDuration = "12:37";
                vm.DownloadSpeed = "4.2 MB/s";
                vm.UploadSpeed = "612 KB/s";
                vm.TotalDownloaded = "1.8 GB";
                vm.TotalUploaded = "240 MB";
                vm.EgressIP = "185.199.108.153";
                vm.TunnelIP = "10.8.0.14";
                break;
            case "reconnecting":
                vm.KillSwitchActive = true;
                vm.IsReestablishing = true;
                vm.VpnStatus = Models.VpnStatus.Connecting;
                break;
            case "blocked":
                vm.VpnStatus = Models.VpnStatus.Disconnected;
                vm.KillSwitchActive = true;
                break;
            default:
                // "disconnected" (or any unrecognised value): show the
                // idle disconnected scene.
                vm.VpnStatus = Models.VpnStatus.Disconnected;
                break;
        }
    }
}
