/*
 * This view is pure XAML, and its constructor only initializes components.
 */
using System.Windows.Controls;

namespace VeldaLia.Views;

public partial class TunnelStatsView : UserControl
{
    public TunnelStatsView() => InitializeComponent();
}
