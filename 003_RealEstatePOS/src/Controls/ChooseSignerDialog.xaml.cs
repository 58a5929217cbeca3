/*
 * Shows a window for choosing one signer from the view model's filterable Signers list. When the
 * view model raises SelectSigner, the signer is stored and the dialog closes with a true result.
 */
using RealEstatePOS.Models;
using RealEstatePOS.ViewModels.ParticipantsDialogs;
using System.Windows.Controls;
using System.Windows.Data;
using MahApps.Metro.Controls;


namespace RealEstatePOS.Controls
{
    /// <summary>
    /// Interaction logic for ChooseSignerDialog.xaml
    /// </summary>
    public partial class ChooseSignerDialog : MetroWindow
    {
        public ChooseSignerDialog()
        {
            InitializeComponent();
            // The wiring happens only when the XAML supplies a ChooseSignerViewModel; otherwise no
            // events are hooked and SelectedSigner stays null.
            if (DataContext is ChooseSignerViewModel vm)
            {
                vm.RefreshView += RefreshView;
                vm.SelectSigner += SelectSigner;
                var view = (CollectionViewSource)FindResource("signersView");
                view.Source = vm.Signers;
                view.Filter += (s, e) => vm.DoFilterCommand.Execute(e);
            }
        }
        public SignerInfo SelectedSigner
        {
            get; set;
        }
        private void SelectSigner(SignerInfo signerInfo)
        {
            SelectedSigner = signerInfo;
            DialogResult = true;
        }
        private void RefreshView()
        {
            // Re-runs the filter over all signers when the view model asks for it.
            if (FindResource("signersView") is CollectionViewSource view)
            {
                view.View.Refresh();
            }
        }
    }
}
