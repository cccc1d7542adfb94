/*
 * The unlock screen's code-behind does nothing beyond loading its markup.
 */
using System.Windows.Controls;

namespace VeldaLia.Views;

public partial class UnlockView : UserControl
{
    public UnlockView() => InitializeComponent();
}
