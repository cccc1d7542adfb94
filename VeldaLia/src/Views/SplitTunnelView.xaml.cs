/*
 * The code-behind only loads the XAML and holds no logic.
 */
using System.Windows.Controls;

namespace VeldaLia.Views;

public partial class SplitTunnelView : UserControl
{
    public SplitTunnelView() => InitializeComponent();
}
