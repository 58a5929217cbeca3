/*
 * Defines an invisible window that hides itself right after loading its XAML and keeps out of the
 * taskbar, so it can exist without appearing to the user.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PDFSigningApp
{
    /// <summary>
    /// Interaction logic for Dummy.xaml
    /// </summary>
    [ComVisible(false)]
    public partial class Dummy : Window
    {
        public Dummy()
        {
            this.InitializeComponent();
            this.Visibility = System.Windows.Visibility.Hidden;
            this.ShowInTaskbar = false;
        }
    }
}
