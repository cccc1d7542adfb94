/*
 * Code-behind for a user control whose constructor only loads its markup-defined layout.
 */
using System.Windows.Controls;

namespace VeldaLia.Views
{
    public partial class AdminView : UserControl
    {
        public AdminView()
        {
            InitializeComponent();
        }
    }
}
