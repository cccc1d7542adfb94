using System.Windows;
using H.NotifyIcon.Core;

namespace VeldaLia.Services;

/// <summary>
/// Tray banners about the tunnel, through App.ShowBalloon, which honours the NotificationsEnabled
/// setting. Clearing a kind takes its banner down if it is still the one showing.
/// </summary>
public static class TunnelAlerts
{
    private static readonly object CurrentLock = new();
    private static TunnelAlertKind? _current;

    public static void Show(TunnelAlertKind kind, string title, string message,
        NotificationIcon icon = NotificationIcon.Info)
    {
        lock (CurrentLock) _current = kind;
        var app = Application.Current as App;
        app?.Dispatcher.BeginInvoke(() => app.ShowBalloon(title, message, icon));
    }

    public static void Clear(TunnelAlertKind kind)
    {
        lock (CurrentLock)
        {
            if (_current != kind) return;
            _current = null;
        }
        var app = Application.Current as App;
        app?.Dispatcher.BeginInvoke(() => app.ClearBalloon());
    }
}
