using System.Windows.Controls;

namespace VeldaLia.Views;

/// <summary>
/// The Connect page.
/// </summary>
public partial class ConnectView : UserControl
{
    public ConnectView()
    {
        // The page has no code-behind logic beyond loading its markup.
        InitializeComponent();
    }
}
