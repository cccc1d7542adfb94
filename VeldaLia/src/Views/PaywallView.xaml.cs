/*
 * Code-behind for a view that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace VeldaLia.Views;

public partial class PaywallView : UserControl
{
    public PaywallView()
    {
        InitializeComponent();
    }
}
