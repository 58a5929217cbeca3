/*
 * A license dialog that takes the user's details, asks the license service for a request string to
 * show, then activates a typed key and closes successfully once the service reports the license
 * active.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using RealEstatePOS.IOC;
using Torrelia.License.Enums;
using Torrelia.License.Models;

namespace RealEstatePOS
{
    public partial class LicenseWindow : Window
    {
        private readonly ILicenseService _licenseService = DIContainer.Instance.Value.Resolve<ILicenseService>();

        public LicenseWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Brings the window to the foreground when it loads.
            Activate();
        }

        /// <summary>The request to send for a key, made from the five details.</summary>
        private async void CreateRequest_Click(object sender, RoutedEventArgs e)
        {
            var response = await _licenseService.GenerateRequest(new UserInfo
            {
                Company = txtCompanyName.Text,
                Name = txtFullName.Text,
                Phone = txtPhone.Text,
                Email = txtEmail.Text,
                Id = txtId.Text
            });
            txtRequest.Text = response.HashedLicenseRequest ?? "";
            // An Init status clears the status text instead of showing it.
            txtStatus.Text = response.Status == LicenseStatus.Init ? "" : response.Status.ToString();
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // The key is trimmed so stray spaces around a pasted key are dropped.
            var status = _licenseService.ActivateLicense(txtKey.Text.Trim());
            txtStatus.Text = status.ToString();
            // Any other outcome leaves the window open with only the status shown.
            if (_licenseService.IsLicenseActive)
                DialogResult = true;
        }
    }
}
