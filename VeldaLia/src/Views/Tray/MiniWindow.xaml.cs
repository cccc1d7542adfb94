/*
 * A small tray window that toggles between shown and hidden, opens at a remembered or bottom-right
 * position, and can be dragged by either header bar of its hosted popover. Placement runs once;
 * every show, resize and drag then pulls the window back inside the work area when it straddles an
 * edge. Each drag saves the position to the per-user registry, and hiding returns focus to the
 * previously active window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace VeldaLia.Views.Tray;

public partial class MiniWindow : Window
{
    private const string GeometryKey = @"Software\Dravetra\VeldaLia";

    private const double EdgeMargin = 12;

    private bool _placed;

    /// <summary>
    /// Set just before each show and cleared by HideWidget when it uses it.
    /// </summary>
    private IntPtr _foregroundBeforeShow;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
    private static extern IntPtr GetShellWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    public MiniWindow()
    {
        InitializeComponent();

        PopoverHost.HeaderBar.MouseLeftButtonDown += OnHeaderDrag;
        PopoverHost.ServersHeaderBar.MouseLeftButtonDown += OnHeaderDrag;

        SizeChanged += (_, _) => ClampIntoView();
    }

    /// <summary>
    /// The tray popover content hosted by this window.
    /// </summary>
    public TrayPopover Popover => PopoverHost;

    public void Toggle()
    {
        if (IsVisible)
        {
            HideWidget();
        }
        else
        {
            ShowWidget();
        }
    }

    public void ShowWidget()
    {
        if (!_placed)
        {
            PlaceInitial();
            _placed = true;
        }

        // Captured before Show and Activate, which would make this window the foreground one.
        _foregroundBeforeShow = GetForegroundWindow();
        Show();
        ClampIntoView();
        Activate();
    }

    public void HideWidget()
    {
        var main = Application.Current?.MainWindow;
        var mainWasMinimized = main is not null
                      && main.IsVisible
                      && main.WindowState == WindowState.Minimized;

        var fg = _foregroundBeforeShow;
        _foregroundBeforeShow = IntPtr.Zero;
        // If the earlier window is gone or minimized, focus goes to the desktop shell window
        // instead.
        if (fg == IntPtr.Zero || !IsWindow(fg) || IsIconic(fg))
        {
            fg = GetShellWindow();
        }

        if (fg != IntPtr.Zero)
        {
            SetForegroundWindow(fg);
        }

        Hide();

        if (!mainWasMinimized)
        {
            return;
        }

        // Applied now and again at Background priority, so the main window ends up minimized even
        // if it is restored while the queued higher-priority dispatcher work runs.
        ReMinimise(main!);
        Dispatcher.BeginInvoke(
            new Action(() => ReMinimise(main!)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void ReMinimise(Window main)
    {
        if (main.IsVisible && main.WindowState != WindowState.Minimized)
        {
            main.WindowState = WindowState.Minimized;
        }
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        try
        {
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // the position is then neither clamped nor saved.
            DragMove();
        }
        catch (InvalidOperationException)
        {
            return;
        }

        ClampIntoView();
        PersistPosition();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key == Key.Escape)
        {
            HideWidget();
            e.Handled = true;
        }
    }

    private void PlaceInitial()
    {
        if (TryRestorePosition())
        {
            return;
        }

        PopoverHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = PopoverHost.DesiredSize;
        const int shadowReserve = 32;
        var wa = SystemParameters.WorkArea;
        // Anchors to the bottom-right of the work area: with a right edge of 1920 and a desired
        // width of 360, Left is 1920 - 360 - 32 - 12 = 1516.
        Left = wa.Right - size.Width - shadowReserve - EdgeMargin;
        Top = wa.Bottom - size.Height - shadowReserve - EdgeMargin;
    }

    private bool TryRestorePosition()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GeometryKey);
            if (key?.GetValue("MiniLeft") is not int left
                || key.GetValue("MiniTop") is not int top)
            {
                return false;
            }

            var vsLeft = SystemParameters.VirtualScreenLeft;
            var vsTop = SystemParameters.VirtualScreenTop;
            var vsRight = vsLeft + SystemParameters.VirtualScreenWidth;
            var vsBottom = vsTop + SystemParameters.VirtualScreenHeight;
            // Rejects saved positions that leave too little on the virtual screen: with vsLeft 0,
            // a left of -150 gives -50 < 0 and is rejected.
            if (left + 100 < vsLeft || left > vsRight - 40
                || top + 40 < vsTop || top > vsBottom - 40)
            {
                return false;
            }

            Left = left;
            Top = top;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void PersistPosition()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GeometryKey);
            key?.SetValue("MiniLeft", (int)Left, RegistryValueKind.DWord);
            key?.SetValue("MiniTop", (int)Top, RegistryValueKind.DWord);
        }
        catch
        {
            // Best-effort persistence
        }
    }

    private void ClampIntoView()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Before the first layout the sizes are 0, so the clamp is skipped.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var wa = SystemParameters.WorkArea;
        // A window wholly outside the primary monitor's work area, such as one on another monitor,
        // is left where it is.
        if (Left + width < wa.Left || Left > wa.Right
            || Top + height < wa.Top || Top > wa.Bottom)
        {
            return;
        }

        // The inner Max keeps a window wider than the work area pinned to its left edge; with a
        // width of 300 in a 0..1920 area, a Left of 1800 becomes 1620.
        Left = Math.Min(Math.Max(Left, wa.Left), Math.Max(wa.Left, wa.Right - width));
        Top = Math.Min(Math.Max(Top, wa.Top), Math.Max(wa.Top, wa.Bottom - height));
    }
}
