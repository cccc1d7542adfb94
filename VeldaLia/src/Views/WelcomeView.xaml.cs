/*
 * All of the welcome screen's behaviour lives in its XAML and bindings.
 */
using System.Windows.Controls;

namespace VeldaLia.Views;

public partial class WelcomeView : UserControl
{
    public WelcomeView() => InitializeComponent();
}
