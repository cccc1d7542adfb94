/*
 * Modal window asking whether closing the main window should quit the app or keep it running in
 * the system tray. Ask creates the dialog with an owner, blocks in ShowDialog, and then reads
 * Choice. The constructor swaps the wording, and for the no-tunnel case also the icon, depending
 * on whether the VPN is connected. Each button records its choice and sets DialogResult, which
 * closes the window.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;

namespace VeldaLia.Views
{
    // Close confirmation: quit, or keep the app running in the system tray.
    public partial class ExitConfirmDialog : Window
    {
        /// <summary>
        /// Stays Cancel if the window is closed any way other than the two buttons.
        /// </summary>
        public ExitChoice Choice { get; private set; } = ExitChoice.Cancel;

        public ExitConfirmDialog(bool connected)
        {
            InitializeComponent();
            ApplyCopy(connected);

            // Land on the keep-running action so Enter doesn't drop the tunnel.
            Loaded += (_, _) => KeepButton.Focus();

            // Repaint once the content has rendered.
            ContentRendered += (_, _) => InvalidateVisual();
        }

        public static ExitChoice Ask(Window owner, bool connected)
        {
            var dialog = new ExitConfirmDialog(connected) { Owner = owner };
            dialog.ShowDialog();
            return dialog.Choice;
        }

        /// <summary>
        /// The connected branch keeps the glyph defined in XAML. Only the disconnected branch
        /// replaces the glyph, its brush and its accessible name.
        /// </summary>
        private void ApplyCopy(bool connected)
        {
            if (connected)
            {
                BodyText.Text =
                    "The VPN is still connected. Do you want to disconnect and quit, or keep the tunnel running with the app in the system tray?";
                SetButton(KeepButton, "Keep VPN connected");
                SetButton(QuitButton, "Disconnect and quit");
                return;
            }

            // No tunnel: the close is a genuine affordance choice, not a safety warning.
            Glyph.Text = "\uE946";
            // A resource reference follows later changes to that brush, unlike a one-time lookup.
            Glyph.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AccentPrimaryBrush");
            AutomationProperties.SetName(Glyph, "Information");
            BodyText.Text = "Do you want to keep VeldaLia running in the system tray, or quit the app?";
            SetButton(KeepButton, "Minimize to tray");
            SetButton(QuitButton, "Quit");
        }

        // The button text shows; the Name announces.
        private static void SetButton(System.Windows.Controls.Button button, string text)
        {
            button.Content = text;
            AutomationProperties.SetName(button, text);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove must only run while the left button is pressed, so other buttons are
            // ignored.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Keep_Click(object sender, RoutedEventArgs e)
        {
            Complete(ExitChoice.MinimizeToTray);
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            Complete(ExitChoice.Quit);
        }

        private void Complete(ExitChoice choice)
        {
            Choice = choice;
            // Setting DialogResult on a window shown with ShowDialog closes it, which returns
            // control to Ask.
            DialogResult = true;
        }
    }
}
