using System.Windows;
using System.Windows.Controls;
using RealEstatePOS.Classes.Constants;
using RealEstatePOS.Controls;
using RealEstatePOS.IOC;

namespace RealEstatePOS
{
    /// <summary>
    /// The main window: the home page or the document workspace, and the credits in the status
    /// bar. The working mode comes from the MultiDocumentMode setting.
    /// </summary>
    public partial class Main : Window
    {
        public Main()
        {
            InitializeComponent();
            var container = DIContainer.Instance.Value;
            container.Resolve<IAppStateService>().CurrentWorkingMode = container.Resolve<IConfigService>().ReadBool(ConfigConstants.MultiDocumentMode)
                ? WorkingMode.MultiDocument
                : WorkingMode.MultiTablet;
            ControlSwitcher.HomePage_ControlInstance = new HomePage_Control();
            ControlSwitcher.ShowPDF_ControlInstance = new ShowPDF_Control();
            SetControl(ControlSwitcher.HomePage_ControlInstance);
        }

        public void SetControl(UserControl control)
        {
            MainContent.Content = control;
        }

        /// <summary>Without an active licence the licence window opens first.</summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!DIContainer.Instance.Value.Resolve<ILicenseService>().CheckLicenseInfo())
                new LicenseWindow { Owner = this }.ShowDialog();
        }
    }
}
