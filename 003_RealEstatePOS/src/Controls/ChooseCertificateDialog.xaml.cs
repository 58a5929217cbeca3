/*
 * Shows a window where the user picks one X.509 certificate. SetCertificates wraps each
 * certificate into the bound list and preselects the first one. The Ok and Cancel commands set
 * DialogResult, which closes the window when it was opened with ShowDialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MahApps.Metro.Controls;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace RealEstatePOS.Controls
{
    /// <summary>
    /// Interaction logic for ChooseCertificateDialog.xaml
    /// </summary>
    [ObservableObject]
    public partial class ChooseCertificateDialog : MetroWindow
    {
        public ObservableCollection<CertificateWrapper> Certificates { get; set; } = new ObservableCollection<CertificateWrapper>();

        /// <summary>
        /// The toolkit generates a SelectedCertificate property from this field, with change
        /// notification for the binding.
        /// </summary>
        [ObservableProperty]        
        CertificateWrapper _SelectedCertificate;

        public void SetCertificates(X509Certificate2Collection certificates)
        {
            // Entries are appended to any already in the list and are never cleared.
            foreach (X509Certificate2 certificate in certificates)
            {
                Certificates.Add(new CertificateWrapper(certificate));
            }            
            // An empty collection gives null here, so nothing is selected.
            SelectedCertificate = Certificates.FirstOrDefault();
        }
        
        public ChooseCertificateDialog()
        {
            InitializeComponent();
        }

        [RelayCommand]
        private void Ok()
        {
            DialogResult = true;
        }

        [RelayCommand]
        private void Cancel()
        {
            DialogResult = false;
        }        
    }
}
