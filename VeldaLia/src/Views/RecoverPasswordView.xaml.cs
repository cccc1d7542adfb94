/*
 * Keeps two PasswordBox controls in step with the recovery password properties of MainViewModel,
 * because a PasswordBox's Password cannot be bound. Typing pushes each box's text into the model,
 * and when the model empties a property the matching box is cleared.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VeldaLia.ViewModels;

namespace VeldaLia.Views;

public partial class RecoverPasswordView : UserControl
{
    public RecoverPasswordView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // The handler moves from the old model to the new one, so a replaced context stops driving
        // these boxes.
        if (e.OldValue is MainViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (e.NewValue is MainViewModel newVm)
        {
            newVm.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MainViewModel vm)
        {
            return;
        }

        // Only an emptied value is written back to a box; non-empty model values are never copied
        // into it.
        if (e.PropertyName == nameof(MainViewModel.RecoverNewPassword)
            && string.IsNullOrEmpty(vm.RecoverNewPassword))
        {
            try
            {
                RecoverPasswordBox.Clear();
            }
            catch
            {
            }
        }

        if (e.PropertyName == nameof(MainViewModel.RecoverConfirmPassword)
            && string.IsNullOrEmpty(vm.RecoverConfirmPassword))
        {
            try
            {
                RecoverConfirmBox.Clear();
            }
            catch
            {
            }
        }
    }

    private void RecoverPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Clearing a box also raises this event, which writes the empty string back to the
            // model.
            vm.RecoverNewPassword = ((PasswordBox)sender).Password;
        }
    }

    private void RecoverConfirmBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.RecoverConfirmPassword = ((PasswordBox)sender).Password;
        }
    }
}
