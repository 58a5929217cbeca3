/*
 * Shows a window for choosing a signer and whether the signature goes on every page. The view
 * model raises events either to refresh the filtered list or to report the choice, which is stored
 * in two properties and closes the dialog with a true result.
 */
using RealEstatePOS.ViewModels.ParticipantsDialogs;
using System.Windows.Controls;
using System.Windows.Data;
using MahApps.Metro.Controls;
using RealEstatePOS.Models;


namespace RealEstatePOS.Controls
{
    /// <summary>
    /// Interaction logic for AddNewSignatureDialog.xaml
    /// </summary>
    public partial class AddNewSignatureDialog : MetroWindow
    {
        public AddNewSignatureDialog()
        {
            InitializeComponent();
            if (DataContext is AddNewSignatureViewModel vm)
            {
                vm.RefreshView += RefreshView;
                vm.SelectSigner += SelectSigner;
                var view = (CollectionViewSource)FindResource("signersView");
                view.Source = vm.Signers;
                // Each item's filter arguments go to the view model's command, so the view model
                // decides which signers are shown.
                view.Filter += (s, e) => vm.DoFilterCommand.Execute(e);
            }
        }
        public SignerInfo SelectedSigner
        {
            get; set;
        }
        public bool AddToEveryPage
        {
            get; set;
        }
        private void SelectSigner(SignerInfo signerInfo, bool addToEveryPage)
        {
            SelectedSigner = signerInfo;
            AddToEveryPage = addToEveryPage;
            DialogResult = true;
        }
        private void RefreshView()
        {
            if (FindResource("signersView") is CollectionViewSource view)
            {
                view.View.Refresh();
            }
        }
    }
}
