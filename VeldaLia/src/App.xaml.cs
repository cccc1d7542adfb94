using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using VeldaLia.Helpers;
using VeldaLia.Models;
using VeldaLia.Services;
using VeldaLia.ViewModels;
using VeldaLia.Views;
using VeldaLia.Views.Tray;
using VeldaLia.Controls;
using System.Threading;
using System.Threading.Tasks;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;
using System.Net.Http;
using VeldaLia.Core;

namespace VeldaLia
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// RegisterWindowMessage returns the same id in every process for the same string, so the
        /// second launch and the running copy agree on this message without sharing a constant.
        /// </summary>
        private static readonly uint WM_DRAVETRA_SHOW = RegisterWindowMessage("VeldaLia.ShowMainWindow");
        /// <summary>
        /// A message posted to this handle reaches every top-level window, so the second launch
        /// needs no handle for the running copy's window.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        private TaskbarIcon _trayIcon;
        private Task _quitTask;
        private Task _exitPreparationTask;
        private bool _sessionEnding;
        private static Mutex _instanceMutex;
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so copies started in
        /// other sessions see it too.
        /// </summary>
        private const string InstanceMutexName = @"Global\VeldaLia.SingleInstance";
        private DispatcherTimer _trayPulseTimer;
        private bool _trayPulseDim;
        private int _traySetupRetries;
        private MiniWindow _miniWindow;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string lpString);

        public bool IsQuitting { get; private set; }

        /// <summary>
        /// True while a quit or a Windows session-ending cleanup is still in progress.
        /// </summary>
        public bool IsQuitPending => _sessionEnding || (_quitTask is { IsCompleted: false });

        /// <summary>
        /// OnStartup has to stay async void because it overrides a void method, so every failure
        /// must be caught here or it is lost.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            ScreenshotTooling.StartIfEnabled();

            try
            {
                await OnStartupCoreAsync(e);
            }
            catch (Exception ex)
            {
                // Without this, an unobserved async-void exception used to vanish
                // silently and the user got no tray icon and no clue why the
                // app appeared not to start.
                Logger.Error("OnStartup failed", ex);
                try
                {
                    MessageBox.Show(
                        $"VeldaLia had trouble starting:\n\n{ex.Message}\n\nThe app will continue; some features may be unavailable until you restart.",
                        "VeldaLia", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
            }
        }

        private async Task OnStartupCoreAsync(StartupEventArgs e)
        {
            // Raises the Startup event before any of this app's own setup runs.
            base.OnStartup(e);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            Logger.Info($"App starting v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
            var forwardedLink = AppLinks.FromArgs(e.Args);

            // Single-instance guard. A second launch forwards its link to the
            // running copy and exits without showing a second tray icon.
            _instanceMutex = new Mutex(true, InstanceMutexName, out var isFirstInstance);
            if (!isFirstInstance)
            {
                ForwardToExistingInstance(forwardedLink);
                // OnExit still runs for this copy, so it has to cope with a mutex it never owned.
                Shutdown();
                return;
            }

            Controls.WorldMapBackdrop.Prewarm();
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            // Creates the window handle even when the window stays hidden in the tray, so the
            // window exists to receive the forwarded show message.
            new WindowInteropHelper(mainWindow).EnsureHandle();

            // StartMinimized makes the launch start hidden in the tray.
            // Explicit links still show the window because the user asked the
            // app to do something.
            if (forwardedLink is not null ||
                !(mainWindow.DataContext is MainViewModel vm && vm.StartMinimized))
            {
                mainWindow.Show();
            }
            if (forwardedLink is AppLink link)
            {
                GetViewModel()?.OpenAppLink(link);
            }

            // This completes synchronously, so the tray setup below runs before OnStartup first
            // yields.
            await Task.CompletedTask;

            var showItem = new System.Windows.Controls.MenuItem { Header = "Show" };
            showItem.Click += (_, _) => ShowMainWindow();
            var (primaryActionItem, disconnectItem) = CreateTrayConnectionItems(
                (MainViewModel)mainWindow.DataContext);
            var separator = new System.Windows.Controls.Separator();
            var quitItem = new System.Windows.Controls.MenuItem { Header = "Quit" };
            quitItem.Click += async (_, _) => await QuitAsync();

            var menu = new System.Windows.Controls.ContextMenu();
            menu.Items.Add(showItem);
            menu.Items.Add(primaryActionItem);
            menu.Items.Add(disconnectItem);
            menu.Items.Add(separator);
            menu.Items.Add(quitItem);

            _trayIcon = new TaskbarIcon
            {
                ToolTipText = "VeldaLia",
                ContextMenu = menu,
                Icon = VeldaLia.Services.TrayIconRenderer.ForStatus(VeldaLia.Models.VpnStatus.Disconnected, false)
            };
            // An icon made in code is not in the visual tree, so it is created explicitly; the
            // main window stays, so efficiency mode is left off.
            _trayIcon.ForceCreate(false);
            // Hides the popover first so it doesn't stay open on top of the restored main window.
            _trayIcon.TrayMouseDoubleClick += (_, _) =>
            {
                _miniWindow?.Hide();
                ShowMainWindow();
            };

            // Wire the tray icon flyout + status binding. Done via Dispatcher
            // so the MainViewModel is fully constructed before we hook to it.
            _ = Current?.Dispatcher.BeginInvoke(new Action(SetupTrayDynamics),
                System.Windows.Threading.DispatcherPriority.Loaded);

            // Not awaited; startup carries on without waiting for the biometric check.
            GetViewModel()?.CheckBiometricAvailabilityAsync();

            // Auto-connect on startup is behind a feature flag.
            if (MainViewModel.AutoConnectFeatureEnabled)
            {
                var autoConnectVm = GetViewModel();
                // These checks use state from before LoadDataAsync; AutoConnectAsync reads the
                // mode again after loading.
                if (autoConnectVm is not null && autoConnectVm.AutoConnectMode != TrayAutoConnect.Off
                    && autoConnectVm.IsLoggedIn && !autoConnectVm.IsLocked
                    && autoConnectVm.VpnStatus == VeldaLia.Models.VpnStatus.Disconnected)
                {
                    // Discarded on purpose; AutoConnectAsync catches its own exceptions and
                    // reports them as a tunnel alert.
                    _ = AutoConnectAsync(autoConnectVm);
                }
            }
        }

        /// <summary>Test seam: the same tray menu items used by OnStartup, bound without a TaskbarIcon.</summary>
        internal static (MenuItem PrimaryAction, MenuItem Disconnect) CreateTrayConnectionItems(
            MainViewModel viewModel)
        {
            var primaryActionItem = new MenuItem();
            // The header text, command and enabled state all follow the view model, so one item
            // serves both connect and the other primary actions.
            primaryActionItem.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding(nameof(MainViewModel.PrimaryActionTitle)) { Source = viewModel });
            primaryActionItem.SetBinding(MenuItem.CommandProperty, new Binding(nameof(MainViewModel.PrimaryActionCommand)) { Source = viewModel });
            primaryActionItem.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(MainViewModel.CanUsePrimaryAction)) { Source = viewModel });

            var disconnectItem = new MenuItem { Header = "Disconnect" };
            disconnectItem.SetBinding(MenuItem.CommandProperty, new Binding(nameof(MainViewModel.DisconnectCommand)) { Source = viewModel });
            // The item is enabled only while IsConnected is true, independent of the visibility
            // trigger below.
            disconnectItem.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(MainViewModel.IsConnected)) { Source = viewModel });

            // Disconnect stays collapsed unless the view model reports a
            // pending location.
            var disconnectStyle = new Style(typeof(MenuItem))
            {
                Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Collapsed) },
                Triggers = { new DataTrigger
                {
                    Binding = new Binding(nameof(MainViewModel.HasPendingLocation)) { Source = viewModel },
                    Value = true,
                    Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Visible) }
                } }
            };
            disconnectItem.Style = disconnectStyle;
            return (primaryActionItem, disconnectItem);
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Error("Dispatcher unhandled", e.Exception);
            // Leave Handled=false so the framework still terminates — silent
            // continuation would mask real bugs.
        }

        private static void OnAppDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
                Logger.Error($"AppDomain unhandled (terminating={e.IsTerminating})", ex);
            else
                Logger.Error($"AppDomain unhandled non-Exception (terminating={e.IsTerminating}): {e.ExceptionObject}");
        }

        private static void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Logger.Error("Unobserved task exception", e.Exception);
            // Mark the exception as observed once it has been logged.
            e.SetObserved();
        }

        private static void ForwardToExistingInstance(AppLink? link)
        {
            try
            {
                // The link is sent as its enum value plus one, so a zero wParam means "show only".
                // For example, a link with value 2 is posted as 3.
                PostMessage(HWND_BROADCAST, WM_DRAVETRA_SHOW, link is null ? IntPtr.Zero : (IntPtr)(1 + (int)link.Value), IntPtr.Zero);
            }
            catch { }
        }

        public void HandleDravetraShowMessage(IntPtr wParam)
        {
            try
            {
                ShowMainWindow();
                // Removes the +1 offset. A zero wParam becomes -1, and IsDefined skips anything
                // that is not an AppLink value, so those messages only show the window.
                var raw = (int)wParam - 1;
                if (Enum.IsDefined(typeof(AppLink), raw))
                    GetViewModel()?.OpenAppLink((AppLink)raw);
            }
            catch (Exception ex) { Logger.Warn("HandleDravetraShowMessage failed: " + ex.Message); }
        }

        public static uint DravetraShowMessageId => WM_DRAVETRA_SHOW;

        private static MainViewModel GetViewModel()
        {
            // Returns null before MainWindow is assigned or when its DataContext is not a
            // MainViewModel; callers must handle null.
            return System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;
        }

        /// <summary>
        /// Brings the window back into view and un-minimizes it if needed.
        /// Called from the tray "Show" menu item, double-click on the tray
        /// icon, or the single-instance guard when a second launch wants to
        /// surface the running copy.
        /// </summary>
        public void ShowMainWindow()
        {
            if (MainWindow == null) return;
            MainWindow.Show();
            if (MainWindow.WindowState == WindowState.Minimized)
                // Restore the maximized/normal state the user was in before the
                // minimize that put us in the tray.
                MainWindow.WindowState = (MainWindow as MainWindow)?.LastNonMinimizedState ?? WindowState.Normal;
            MainWindow.Activate();
        }

        public Task QuitAsync()
        {
            // Once quit has committed, or Windows is running its own session-ending cleanup,
            // further Quit clicks do nothing.
            if (IsQuitting || _sessionEnding)
            {
                return Task.CompletedTask;
            }
            // A second click while cleanup is running gets the same task, so there is only ever
            // one QuitCoreAsync at a time.
            if (_quitTask is not null && !_quitTask.IsCompleted)
            {
                return _quitTask;
            }
            _quitTask = QuitCoreAsync();
            return _quitTask;
        }

        private async Task QuitCoreAsync()
        {
            var viewModel = GetViewModel();
            // Paired with EndSessionExit in the finally block, so the view model leaves exit mode
            // on success, timeout and failure alike.
            viewModel?.BeginSessionExit();
            try
            {
                if (viewModel is not null)
                {
                    // Reuse an in-flight cleanup instead of starting a competing
                    // disconnect.
                    if (_exitPreparationTask is null || _exitPreparationTask.IsCompleted)
                        _exitPreparationTask = viewModel.PrepareForExitAsync();
                    // After 15 s WaitAsync throws TimeoutException into the catch below. The
                    // cleanup itself keeps running, and the next attempt reuses it because only a
                    // completed task is replaced.
                    await _exitPreparationTask.WaitAsync(TimeSpan.FromSeconds(15));
                }
                if (_sessionEnding)
                {
                    // Windows already owns this shutdown path via OnSessionEnding.
                    return;
                }
                // Set before Shutdown so that an OnSessionEnding raised during shutdown returns
                // early without cancelling.
                IsQuitting = true;
                Shutdown();
            }
            catch (Exception ex)
            {
                if (_sessionEnding)
                {
                    // Windows owns the terminal shutdown decision. OnSessionEnding
                    // handles its own cleanup/response; do not compete with it
                    // by clearing _sessionEnding or showing a user-only modal.
                    return;
                }
                // Cleanup failed or timed out. Keeping the app alive is safer than
                // quitting with a running tunnel service and stale network changes.
                IsQuitting = false;
                Logger.Error("Could not finish VPN cleanup before quitting", ex);
                ShowMainWindow();
                MessageBox.Show(
                    "VeldaLia could not finish disconnecting and releasing its network protection. The app is still running. Wait for the connection to stop, then try Quit again.\n\n" + ex.Message,
                    "Could not quit VeldaLia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                viewModel?.EndSessionExit();
            }
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            // Raises the SessionEnding event first; a handler that sets Cancel makes this method
            // back off.
            base.OnSessionEnding(e);
            if (e.Cancel || IsQuitting)
            {
                return;
            }
            // The nested frame in WaitForSessionEndingCleanup pumps messages, so a second
            // session-ending query can arrive here while the first one is still waiting.
            if (_sessionEnding)
            {
                e.Cancel = true; // Windows sent a second prompt; one cleanup path is enough.
                return;
            }
            _sessionEnding = true;
            var viewModel = GetViewModel();
            viewModel?.BeginSessionExit();
            try
            {
                if (viewModel is not null)
                {
                    if (_exitPreparationTask is null || _exitPreparationTask.IsCompleted)
                        _exitPreparationTask = viewModel.PrepareForExitAsync();
                    // Windows allows a finite ENDSESSION response window, not an
                    // infinite asynchronous pause. Keep dispatcher messages moving
                    // so the completion continuations can run, but never accept
                    // shutdown/logoff before cleanup has actually released the
                    // tunnel network state.
                    var cleanupCompleted = WaitForSessionEndingCleanup(
                        _exitPreparationTask,
                        TimeSpan.FromSeconds(5));
                    if (!cleanupCompleted)
                    {
                        // The async disconnect is still owned by _exitPreparationTask;
                        // the catch below records the user-visible failure.
                        throw new TimeoutException(
                            "VPN cleanup did not finish before the session-ending deadline.");
                    }
                }
                // With Cancel left false and IsQuitting true, Windows may end the session and any
                // later quit request does nothing.
                IsQuitting = true;
            }
            catch (Exception ex)
            {
                // Cancelling keeps Windows from logging off or shutting down while the tunnel may
                // still hold network state.
                e.Cancel = true;
                IsQuitting = false;
                Logger.Error("Could not finish VPN cleanup before Windows session ending", ex);
                if (viewModel is not null)
                {
                    viewModel.Error = "Windows sign-out or shutdown was cancelled because VPN cleanup did not finish. Wait for the connection to stop, then try again.";
                    viewModel.ActiveView = "Connect";
                }
                ShowMainWindow();
            }
            finally
            {
                viewModel?.EndSessionExit();
                // Cleared on every path so that a later shutdown or Quit attempt can run. A
                // QuitCoreAsync that was waiting at the same time has already deferred to this
                // path by checking the flag after its await.
                _sessionEnding = false;
            }
        }

        /// <summary>
        /// Waits for cleanup on a local nested message loop. This keeps the
        /// completion and timeout continuations alive; Task.Wait would block the
        /// dispatcher and leave those continuations unable to run.
        /// </summary>
        internal static bool WaitForSessionEndingCleanup(Task cleanup, TimeSpan timeout)
        {
            // A task that has already finished skips the nested loop and goes straight to the
            // result check.
            if (!cleanup.IsCompleted)
            {
                var dispatcher = Dispatcher.CurrentDispatcher;
                var frame = new DispatcherFrame();
                // Send priority lets the timeout tick run ahead of any lower-priority work queued
                // while the frame pumps.
                var timer = new DispatcherTimer(DispatcherPriority.Send, dispatcher)
                {
                    Interval = timeout
                };
                // Setting Continue to false makes PushFrame return, whichever of the timer or the
                // completion gets there first.
                timer.Tick += (_, _) => frame.Continue = false;
                // The continuation runs on the thread pool and posts back to the captured
                // dispatcher. It fires for success, fault and cancellation alike.
                cleanup.ContinueWith(
                    completed =>
                    {
                        // Reading Exception marks any fault as observed.
                        _ = completed.Exception;
                        dispatcher.BeginInvoke(
                            DispatcherPriority.Send,
                            (Action)(() => frame.Continue = false));
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                timer.Start();
                try
                {
                    Dispatcher.PushFrame(frame);
                }
                finally
                {
                    timer.Stop();
                }
            }

            // On timeout the cleanup task is still running; the caller turns this false into a
            // TimeoutException.
            if (!cleanup.IsCompleted)
            {
                return false;
            }
            // Re-throws the original cleanup exception to the caller so its
            // failure path shows and logs it.
            cleanup.GetAwaiter().GetResult();
            return true;
        }

        private void SetupTrayDynamics()
        {
            if (_trayIcon == null) return;
            var vm = GetViewModel();
            if (vm == null)
            {
                // Bounded retry — datacontext still null after 50 tries at
                // Background priority means something is very wrong; bail rather
                // than burning CPU on a hopeless loop forever.
                if (_traySetupRetries++ > 50) return;
                _ = Current?.Dispatcher.BeginInvoke(
                    new Action(SetupTrayDynamics),
                    System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            // Left-click on the tray icon toggles the mini-window popover.
            _trayIcon.TrayLeftMouseUp += (_, _) => ToggleMiniWindow();

            // Whenever the VM's VpnStatus changes, swap the tray icon.
            vm.PropertyChanged += OnVmStatusForTray;
            SystemParameters.StaticPropertyChanged += OnTrayAnimationPreferenceChanged;
            UpdateTrayIcon(vm.VpnStatus);
        }

        private void ToggleMiniWindow()
        {
            var vm = GetViewModel();
            if (vm is null) return;

            if (_miniWindow is null)
            {
                _miniWindow = new MiniWindow { DataContext = vm };
                // Clearing the field means the next toggle builds a fresh window instead of
                // touching a closed one.
                _miniWindow.Closed += (_, _) => _miniWindow = null;
                // _miniWindow is already assigned at this point, which is what lets SetTheme merge
                // the override into the new popover's resources.
                if (vm.ThemeMode is string themeMode)
                    SetTheme(themeMode);
            }

            _miniWindow.Toggle();
        }

        /// <summary>Shows the mini-window without requiring the shell's left-click path.</summary>
        internal Window ShowMiniWindowForTooling()
        {
            if (_miniWindow is null) ToggleMiniWindow();
            else _miniWindow.ShowWidget();
            return _miniWindow;
        }

        private void OnVmStatusForTray(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MainViewModel.VpnStatus)) return;
            if (sender is MainViewModel vm) UpdateTrayIcon(vm.VpnStatus);
        }

        private void OnTrayAnimationPreferenceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
                UpdateTrayIcon(GetViewModel()?.VpnStatus ?? VpnStatus.Disconnected);
        }

        private void UpdateTrayIcon(VpnStatus status)
        {
            if (_trayIcon is null) return;
            // Disconnecting pulses the same way as Connecting.
            var connecting = status is VpnStatus.Connecting or VpnStatus.Disconnecting;
            // When Windows client-area animation is off, the busy states show a static icon
            // instead of pulsing.
            if (connecting && SystemParameters.ClientAreaAnimation)
            {
                _trayIcon.Icon = VeldaLia.Services.TrayIconRenderer.ForStatus(status, _trayPulseDim);
                if (_trayPulseTimer is null)
                {
                    // Created once and reused; Start and Stop only toggle it between busy states.
                    _trayPulseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                    _trayPulseTimer.Tick += (_, _) =>
                    {
                        _trayPulseDim = !_trayPulseDim;
                        // Reads the current status instead of the captured one, so a tick after
                        // the status has changed does not overwrite the steady icon.
                        var s = GetViewModel()?.VpnStatus ?? VpnStatus.Disconnected;
                        if ((s == VpnStatus.Connecting || s == VpnStatus.Disconnecting) && _trayIcon is not null)
                            _trayIcon.Icon = VeldaLia.Services.TrayIconRenderer.ForStatus(s, _trayPulseDim);
                    };
                }
                _trayPulseTimer.Start();
            }
            else
            {
                _trayPulseTimer?.Stop();
                // Resets the phase so that the next busy state starts with the undimmed icon.
                _trayPulseDim = false;
                _trayIcon.Icon = VeldaLia.Services.TrayIconRenderer.ForStatus(status, false);
            }
        }

        private static async Task AutoConnectAsync(MainViewModel vm)
        {
            try
            {
                // Wait for the VM to finish loading (status, servers, etc.)
                await vm.LoadDataAsync();

                // Read again after loading; the mode checked at startup came from before
                // LoadDataAsync.
                if (vm.AutoConnectMode == TrayAutoConnect.Off)
                    return;

                // Wi-Fi-trusted mode: don't connect when on any of the user's
                // configured trusted Wi-Fi networks.
                if (vm.AutoConnectMode == "WiFi" && VeldaLia.Services.WiFiService.IsOnTrustedNetwork(vm.TrustedSSIDs))
                    return;

                await vm.QuickConnectAsync();
            }
            catch (Exception ex)
            {
                // Failures are shown to the user rather than rethrown, because the caller discards
                // this task.
                Services.TunnelAlerts.Show(Services.TunnelAlertKind.ConnectRefused, "VeldaLia did not connect", "Auto-connect failed: " + ex.Message, NotificationIcon.Warning);
            }
        }

        /// <summary>
        /// Shows a tray balloon notification if the user left notifications on
        /// in Settings (default).
        /// </summary>
        public void ShowBalloon(string title, string message, NotificationIcon icon = NotificationIcon.Info)
        {
            if (!AreNotificationsEnabled()) return;
            _trayIcon?.ShowNotification(title, message, icon);
        }

        /// <summary>Takes down the banner on show, if any.</summary>
        public void ClearBalloon() => _trayIcon?.ClearNotifications();

        private static bool AreNotificationsEnabled()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(LocalSettings.KeyPath);
                // A missing key, a missing value or a non-int value counts as enabled; only an
                // explicit int 0 turns balloons off.
                return key?.GetValue("NotificationsEnabled") is not int n || n != 0;
            }
            catch { return true; }
        }

        public void SetTheme(string theme)
        {
            // Any value other than "Light" or "System" gives the dark theme, and "System" falls
            // back to dark when the registry can't be read.
            var useLightTheme = theme == "Light" || (theme == "System" && IsSystemLightTheme());

            // Remove light theme dictionary if present
            ApplyThemeOverride(Resources.MergedDictionaries, useLightTheme);

            // The mini-window's Popover root keeps its own resource stack, so
            // merge the same override into that stack too.
            var popover = _miniWindow?.Popover;
            if (popover != null)
                ApplyThemeOverride(popover.Resources.MergedDictionaries, useLightTheme);

            // Ask the view model to refresh brushes that don't follow theme swaps.
            GetViewModel()?.RefreshThemeBrushes();
        }

        private static void ApplyThemeOverride(
            System.Collections.ObjectModel.Collection<ResourceDictionary> resources, bool useLightTheme)
        {
            // Any existing light override is removed before one is added, so the stack never holds
            // two copies. Dark is the base resources with no override at all.
            var existing = resources.FirstOrDefault(d => d.Source?.OriginalString?.Contains("LightTheme") == true);
            if (existing != null)
                resources.Remove(existing);
            if (useLightTheme)
                resources.Add(new ResourceDictionary { Source = new Uri("Themes/LightTheme.xaml", UriKind.Relative) });
        }

        private static bool IsSystemLightTheme()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // A missing key or value, or a non-int value, counts as dark.
                return key?.GetValue("AppsUseLightTheme") is int light && light == 1;
            }
            catch { return false; }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Info("App exiting");
            // Unhook the subscriptions the main window installed.
            (MainWindow as MainWindow)?.CleanupEventHandlers();
            _trayPulseTimer?.Stop();
            _trayPulseTimer = null;
            SystemParameters.StaticPropertyChanged -= OnTrayAnimationPreferenceChanged;
            if (GetViewModel() is MainViewModel vm)
                vm.PropertyChanged -= OnVmStatusForTray;
            (GetViewModel() as IDisposable)?.Dispose();
            _trayIcon?.Dispose();
            _trayIcon = null;
            // A second instance reaches here without owning the mutex, so this throws
            // ApplicationException, which is caught below.
            try { _instanceMutex?.ReleaseMutex(); }
            catch (ApplicationException) { /* OS may have released on crash */ }
            _instanceMutex?.Dispose();
            _instanceMutex = null;
            base.OnExit(e);
        }
    }
}
