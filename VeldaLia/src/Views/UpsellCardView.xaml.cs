using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VeldaLia.ViewModels;

namespace VeldaLia.Views;

public partial class UpsellCardView : UserControl
{
    public UpsellCardView()
    {
        InitializeComponent();

        // Focus the primary button once the card's VM arrives; Escape runs the
        // secondary action.
        DataContextChanged += (_, _) =>
        {
            // Focus is deferred through the dispatcher because the button may not be ready to take
            // focus when the DataContext changes.
            if (DataContext is UpsellCardViewModel)
                Dispatcher.BeginInvoke(() => PrimaryButton.Focus());
        };
        PreviewKeyDown += (_, e) =>
        {
            // The key is handled in preview so Escape reaches the card before any focused child.
            if (e.Key != Key.Escape || DataContext is not UpsellCardViewModel vm) return;
            vm.SecondaryCommand.Execute(null);
            // Marked handled so Escape does not also reach outer handlers.
            e.Handled = true;
        };
    }
}
