using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace RealEstatePOS
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Brings this window to the front once it has loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
        }


    }
}
