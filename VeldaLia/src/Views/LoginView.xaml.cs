/*
 * Code-behind for a WPF sign-in form that connects its controls to a MainViewModel. When the
 * DataContext changes it moves its PropertyChanged subscription to the new view model, then reacts
 * to property changes by clearing password and TOTP fields or by moving focus to the field of the
 * current recovery step. Enter keys run view-model commands, and PasswordBox text is copied into
 * the view model because PasswordBox.Password cannot be data-bound. The reveal buttons swap each
 * PasswordBox for a bound TextBox, copying the text across in each direction.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VeldaLia.ViewModels;

namespace VeldaLia.Views;

public partial class LoginView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Which of the two password controls is shown; false means the masked box, so the first click
    /// reveals.
    /// </summary>
    private bool _passwordRevealed;
    private bool _confirmPasswordRevealed;
    
    public LoginView()
    {
        InitializeComponent();
        // DataContext may be set or replaced after construction, so the subscription is managed in
        // the handler rather than here.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model stops it from still driving this view and from holding a
        // reference to it through the event.
        if (e.OldValue is MainViewModel oldVm) oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        if (e.NewValue is MainViewModel newVm) newVm.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not MainViewModel vm) return;

        // Clears the fields when they are reset
        if (e.PropertyName == nameof(MainViewModel.Password) && string.IsNullOrEmpty(vm.Password))
        {
            // Both the masked and the revealed control are cleared, because either one may be the
            // control currently shown.
            try { PasswordBox.Clear(); } catch { }
            try { PasswordTextBox.Clear(); } catch { }
        }
        
        if (e.PropertyName == nameof(MainViewModel.ConfirmPassword) && string.IsNullOrEmpty(vm.ConfirmPassword))
        {
            try { ConfirmPasswordBox.Clear(); } catch { }
            try { ConfirmPasswordTextBox.Clear(); } catch { }
        }
        
        // Clears the TOTP fields (2FA code), only at sign-in, not during recovery
        if (e.PropertyName == nameof(MainViewModel.Needs2FA) && vm.Needs2FA && !vm.NeedsLostFactorRecovery)
        {
            // A new 2FA prompt starts with empty code boxes; during lost-factor recovery the boxes
            // are left as they are.
            TotpBoxes.Clear(true);
        }
        
        // A non-null AuthError while the 2FA step is active counts as a failed code.
        if (e.PropertyName == nameof(MainViewModel.AuthError) && vm.AuthError != null && vm.Needs2FA && !vm.NeedsLostFactorRecovery)
        {
            // 2FA error: clear the fields for a new entry
            TotpBoxes.Clear(true);
        }

        // Focus on the recovery fields
        if (e.PropertyName == nameof(MainViewModel.NeedsRecoveryEmail) && vm.NeedsRecoveryEmail)
        {
            // Setting the flag only requests focus; the deferral in FocusWhenVisible lets bindings
            // show the control first.
            FocusWhenVisible(RecoveryEmailBox);
        }
        if (e.PropertyName == nameof(MainViewModel.RecoveryCodeSent) && vm.RecoveryCodeSent)
        {
            FocusWhenVisible(RecoveryEmailCodeBox);
        }
        if (e.PropertyName == nameof(MainViewModel.LostFactorCodeSent) && vm.LostFactorCodeSent)
        {
            FocusWhenVisible(LostFactorCodeBox);
        }
        
        // Focus on the TOTP field when returning from recovery to 2FA entry
        if (e.PropertyName == nameof(MainViewModel.NeedsLostFactorRecovery) && !vm.NeedsLostFactorRecovery && vm.Needs2FA)
        {
            FocusWhenVisible(TotpBoxes);
        }
    }

    /// <summary>Defers focus until input is processed; sets it if the control is visible and enabled.</summary>
    private void FocusWhenVisible(Control control)
    {
        // Input priority runs after bindings and layout have processed the property change, so
        // IsVisible reflects the newly shown step. A control still collapsed or disabled at that
        // point gets no focus.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            if (control.IsVisible && control.IsEnabled)
                control.Focus();
        }));
    }

    private void RecoveryEmailBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is MainViewModel vm && vm.CanSendRecoveryEmailCode)
        {
            // Handled stops the Enter key from being processed further.
            vm.SendRecoveryEmailCodeCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password is not a dependency property, so each change is pushed to the view
        // model by hand.
        if (DataContext is MainViewModel vm)
            vm.Password = ((System.Windows.Controls.PasswordBox)sender).Password;
    }
    
    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.ConfirmPassword = ((System.Windows.Controls.PasswordBox)sender).Password;
    }

    private void LoginField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter signs in only during the plain credential step; during the recovery-email, 2FA and
        // lost-factor steps, other handlers own the Enter key.
        if (e.Key == Key.Enter && DataContext is MainViewModel vm && vm.IsAuthActionEnabled
            && !vm.NeedsRecoveryEmail && !vm.Needs2FA && !vm.NeedsLostFactorRecovery)
        {
            vm.LoginCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void TotpField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // CanVerify2FA decides whether the entered code is submitted.
        if (e.Key == Key.Enter && DataContext is MainViewModel vm && vm.CanVerify2FA)
        {
            vm.Verify2FACommand.Execute(null);
            e.Handled = true;
        }
    }

    private void RevealButton_Click(object sender, RoutedEventArgs e)
    {
        _passwordRevealed = !_passwordRevealed;
        
        if (_passwordRevealed)
        {
            // PasswordTextBox is bound to vm.Password, so edits in revealed mode reach the view
            // model as typed; the hand-off back to PasswordBox keeps the hidden box in step.
            PasswordTextBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordTextBox.Visibility = Visibility.Visible;
            RevealButton.Content = "\uED1A"; // Hide icon
        }
        else
        {
            // Setting Password raises PasswordChanged, which writes the same text back to
            // vm.Password.
            PasswordBox.Password = PasswordTextBox.Text;
            PasswordTextBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            RevealButton.Content = "\uE7B3"; // View icon
        }
    }
    
    private void ConfirmRevealButton_Click(object sender, RoutedEventArgs e)
    {
        // Kept apart from _passwordRevealed so each field toggles on its own.
        _confirmPasswordRevealed = !_confirmPasswordRevealed;
        
        if (_confirmPasswordRevealed)
        {
            // Same rule as the main password: ConfirmPasswordTextBox is bound to vm.ConfirmPassword.
            ConfirmPasswordTextBox.Text = ConfirmPasswordBox.Password;
            ConfirmPasswordBox.Visibility = Visibility.Collapsed;
            ConfirmPasswordTextBox.Visibility = Visibility.Visible;
            ConfirmRevealButton.Content = "\uED1A"; // Hide icon
        }
        else
        {
            // As with the main password, this raises ConfirmPasswordChanged and rewrites
            // vm.ConfirmPassword with the same value.
            ConfirmPasswordBox.Password = ConfirmPasswordTextBox.Text;
            ConfirmPasswordTextBox.Visibility = Visibility.Collapsed;
            ConfirmPasswordBox.Visibility = Visibility.Visible;
            ConfirmRevealButton.Content = "\uE7B3"; // View icon
        }
    }
}
