using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using VeldaLia.Services;
using VeldaLia.ViewModels;
using VeldaLia.Views;

namespace VeldaLia
{
    /// <summary>
    /// The desktop window: hosts the sign-in views and the main shell over the map, and hides to
    /// the tray on close unless the app is quitting.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>Width from which the sidebar and the panel fit side by side.</summary>
        private const double WideLayoutWidth = 760;

        private readonly MainViewModel _viewModel;
        private HwndSource? _source;

        /// <summary>The state to restore when the window comes back from the tray or the taskbar.</summary>
        public WindowState LastNonMinimizedState { get; private set; } = WindowState.Normal;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainViewModel();
            DataContext = _viewModel;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var handle = new WindowInteropHelper(this).Handle;
            MicaHelper.Apply(handle, _viewModel.ThemeMode != "Light");
            // A second launch broadcasts the show message; it reaches this window's procedure.
            _source = HwndSource.FromHwnd(handle);
            _source?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if ((uint)msg == App.DravetraShowMessageId && Application.Current is App app)
            {
                app.HandleDravetraShowMessage(wParam);
                handled = true;
            }
            return IntPtr.Zero;
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            if (WindowState != WindowState.Minimized) LastNonMinimizedState = WindowState;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            _viewModel.IsWideLayout = sizeInfo.NewSize.Width >= WideLayoutWidth;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Quitting (or Windows ending the session) closes the window for real.
            if (e.Cancel || Application.Current is not App app || app.IsQuitting) return;
            e.Cancel = true;
            // A quit already cleaning up finishes on its own.
            if (app.IsQuitPending) return;
            switch (ExitConfirmDialog.Ask(this, _viewModel.IsConnected))
            {
                case ExitChoice.MinimizeToTray:
                    Hide();
                    break;
                case ExitChoice.Quit:
                    _ = app.QuitAsync();
                    break;
            }
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.ThemeMode))
                MicaHelper.Apply(new WindowInteropHelper(this).Handle, _viewModel.ThemeMode != "Light");
            // The locations overlay opens with its search ready to type in.
            else if (e.PropertyName == nameof(MainViewModel.ShowLocations) && _viewModel.ShowLocations)
                Dispatcher.BeginInvoke(LocationsList.FocusSearch);
        }

        /// <summary>Unhooks what the window installed (App.OnExit).</summary>
        public void CleanupEventHandlers()
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _source?.RemoveHook(WndProc);
            _source = null;
        }
    }
}
