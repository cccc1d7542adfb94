/*
 * Moves keyboard focus into the exit picker when it opens and returns focus when it closes. The
 * element that had focus is remembered while the picker is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VeldaLia.Views;

public partial class MultiHopView : System.Windows.Controls.UserControl
{
    private IInputElement? _pickerReturnFocus;

    public MultiHopView()
    {
        InitializeComponent();
    }

    private void ExitPicker_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool opened && opened)
        {
            _pickerReturnFocus = Keyboard.FocusedElement;
            // Focus is set through the dispatcher so the picker has finished showing. The
            // visibility check drops the request if the picker has closed in the meantime.
            Dispatcher.BeginInvoke(() =>
            {
                if (ExitPicker.IsVisible)
                {
                    CloseExitPickerButton.Focus();
                }
            });
            return;
        }

        var previous = _pickerReturnFocus;
        _pickerReturnFocus = null;
        Dispatcher.BeginInvoke(() =>
        {
            if (IsVisible && !ExitPicker.IsVisible)
            {
                // The saved element gets focus back only if it is still visible and enabled.
                // Otherwise the button that opens the picker takes focus.
                if (previous is UIElement restore && restore.IsVisible && restore.IsEnabled)
                {
                    Keyboard.Focus(previous);
                }
                else
                {
                    OpenExitPickerButton.Focus();
                }
            }
        });
    }
}
