using System.Windows;
using RealEstatePOS.ViewModels.Settings;

namespace RealEstatePOS.Controls
{
    /// <summary>The settings, read when it opens and saved with Save.</summary>
    public partial class SettingsDialog : Window
    {
        public SettingsDialog()
        {
            InitializeComponent();
            ((SettingsViewModel)DataContext).LoadSettings();
        }

        private void Save_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
