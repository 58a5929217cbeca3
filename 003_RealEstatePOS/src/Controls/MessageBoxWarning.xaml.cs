/*
 * Shows a message in a modal window owned by the application's main window, when there is one.
 * Only the Yes button sets DialogResult, so the static ShowDialog returns true from that button
 * alone.
 */
using System.Windows;

namespace RealEstatePOS.Controls
{
    /// <summary>A yes/no question: true for yes, false for no or closing.</summary>
    public partial class MessageBoxWarning : Window
    {
        public MessageBoxWarning()
        {
            InitializeComponent();
        }

        public static bool? ShowDialog(string message)
        {
            var dialog = new MessageBoxWarning { Owner = Application.Current?.MainWindow };
            dialog.txtMessage.Text = message;
            return dialog.ShowDialog();
        }

        private void Yes_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
