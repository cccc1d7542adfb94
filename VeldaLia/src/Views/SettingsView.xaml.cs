using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VeldaLia.ViewModels;
using VeldaLia.Helpers;

namespace VeldaLia.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The VM whose RecoveryPassword is currently mirrored into the password box.
    /// The PasswordChanged handlers consult the live DataContext at event time and
    /// the VM is hooked for its property changes (PasswordBox.Password is not a
    /// dependency property - no {Binding}).
    /// </summary>
    private MainViewModel? _passwordViewModel;

    public SettingsView()
    {
        InitializeComponent();
        // Hooking happens on Loaded and on every DataContext change; HookPasswordViewModel ignores
        // calls before load, so both are needed.
        Loaded += (_, _) => HookPasswordViewModel();
        // Unhooking on unload stops the VM from holding this view alive through its
        // PropertyChanged handler.
        Unloaded += (_, _) => UnhookPasswordViewModel();
        DataContextChanged += (_, _) => HookPasswordViewModel();

        // Each time the page is shown again it starts at the top.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is not true) return;
            SmoothScroll.ScrollToTop(PageScroll);
        };
    }

    private void PageScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Subtracting the current shift gives the tab bar's unshifted position, so the offset does
        // not feed back on itself between scroll events.
        var pageOffset = TabBar.TranslatePoint(new Point(0, 0), PageContent).Y - TabBarShift.Y;
        // The tab bar moves down only once the page has scrolled past it, keeping it pinned at the
        // top; it never shifts upward.
        TabBarShift.Y = Math.Max(0, e.VerticalOffset - pageOffset - PageContent.Margin.Top);
    }

    private void HookPasswordViewModel()
    {
        // Always drops the previous VM first so a DataContext swap never leaves two subscriptions.
        UnhookPasswordViewModel();
        if (!IsLoaded || DataContext is not MainViewModel viewModel) return;

        _passwordViewModel = viewModel;
        viewModel.PropertyChanged += OnPasswordViewModelChanged;
        SyncPasswordResets(viewModel);
    }

    private void UnhookPasswordViewModel()
    {
        if (_passwordViewModel is not null)
            _passwordViewModel.PropertyChanged -= OnPasswordViewModelChanged;
        _passwordViewModel = null;
    }

    private void OnPasswordViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is MainViewModel viewModel && e.PropertyName == nameof(MainViewModel.RecoveryPassword))
            SyncPasswordResets(viewModel);
    }

    // Clears a mirrored password once the VM has emptied it.
    // One-way by design: the VM never writes non-empty passwords back, so a
    // wipe that races a just-typed password cannot eat it.
    private void SyncPasswordResets(MainViewModel vm)
    {
        // The flag suppresses RecoveryPasswordBox_PasswordChanged while clearing, so the clear is
        // not written back into the VM.
        _syncingPasswordBoxes = true;
        try
        {
            if (string.IsNullOrEmpty(vm.RecoveryPassword))
                RecoveryPasswordBox.Clear();
        }
        finally
        {
            _syncingPasswordBoxes = false;
        }
    }

    private void Dialog_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Moves focus into a dialog as soon as it becomes visible so the keyboard lands on its
        // first control.
        if (e.NewValue is bool and true && sender is UIElement uie)
            uie.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    // Whole-row 2FA action. State wins while a flow is active.
    private void TwoFactorRow_Click(object sender, RoutedEventArgs e)
    {
        // Clicks during a 2FA request are ignored to avoid starting a second flow.
        if (DataContext is not MainViewModel vm || vm.Is2FALoading) return;

        if (vm.Is2FAEnabled)
        {
            if (vm.IsDisabling2FA) vm.CancelDisable2FACommand.Execute(null);
            else vm.ShowDisable2FACommand.Execute(null);
        }
        else
        {
            if (vm.IsSettingUp2FA) vm.CancelTOTPSetupCommand.Execute(null);
            else vm.SetupTOTPCommand.Execute(null);
        }
    }

    // Mirror the typed passwords into the VM. Two-way would re-set Password
    // from the VM on every property change, which re-trips PasswordChanged to
    // infinity; the VM never sets these to a non-empty value.
    private bool _syncingPasswordBoxes;

    private void RecoveryPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Writes go one way only, from the box to the VM.
        if (!_syncingPasswordBoxes && DataContext is MainViewModel vm)
            vm.RecoveryPassword = ((PasswordBox)sender).Password;
    }

    private void RecoveryPasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits only when the command allows it, matching the button's enabled state.
        if (e.Key == Key.Enter && DataContext is MainViewModel vm &&
            vm.SetupRecoveryPhraseCommand.CanExecute(null))
            vm.SetupRecoveryPhraseCommand.Execute(null);
    }

    /// <summary>
    /// Only https and mailto links are launched; any other Tag value is ignored.
    /// </summary>
    private static bool IsAllowedUrl(string url) =>
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);

    private void OpenUrl_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        if (el.Tag is not string url || !IsAllowedUrl(url)) return;
        // UseShellExecute is required on .NET Core and later to open a URL with the default
        // handler.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        // The account page is built from the signed-in email; with no VM or account, null is
        // passed through.
        Process.Start(new ProcessStartInfo(
            VeldaLia.Core.AccountPage.For((DataContext as MainViewModel)?.Account?.Email))
        { UseShellExecute = true });
    }

    private void LinkText_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        if (el.Tag is not string url || !IsAllowedUrl(url)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void ContactSupport_Click(object sender, RoutedEventArgs e)
    {
        // A bare mailto fails silently with no mail app installed (most PCs),
        // so launch it first and surface the address when that throws.
        try
        {
            Process.Start(new ProcessStartInfo("mailto:support@vpnapp.example")
            { UseShellExecute = true });
        }
        catch
        {
            // A clipboard failure is swallowed so the message box still shows the address.
            try { Clipboard.SetText("support@vpnapp.example"); } catch { }
            MessageBox.Show(
                "No email app is set up on this PC.\n\n" +
                "support@vpnapp.example has been copied to your clipboard, paste it into your email or message us there.",
                "Contact Support", MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
