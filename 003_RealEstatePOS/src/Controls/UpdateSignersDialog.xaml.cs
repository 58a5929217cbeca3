/*
 * Code-behind for a dialog that edits signers through an UpdateParticipantsViewModel set as its
 * DataContext. The confirm button checks that every signer has a name, and that signers with a
 * specific AuthType literal have a valid ID. On the first failure it scrolls the grid to that row
 * and shows a message. When all checks pass, certificates are generated in the background for
 * signers that have none, and the dialog closes with a true result; closing runs both checks
 * again.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RealEstatePOS.Models;
using RealEstatePOS.Classes;
using RealEstatePOS.ViewModels.ParticipantsDialogs;

namespace RealEstatePOS.Controls
{
    public partial class UpdateSignersDialog
    {
        public UpdateSignersDialog()
        {
            InitializeComponent();
            DataContext = new UpdateParticipantsViewModel();
        }

        private int GetInvalidSignerFullNameIndex(UpdateParticipantsViewModel vm)
        {
            var invalidSigner = vm.Signers.FirstOrDefault(s => string.IsNullOrWhiteSpace(s.FullName));
            if (invalidSigner != null)
            {
                // Returns the zero-based position, which the messages show as the row number.
                return vm.Signers.IndexOf(invalidSigner);
            }

            return -1;
        }

        private int GetInvalidSignerIdNumberIndex(UpdateParticipantsViewModel vm)
        {
            // Only signers whose AuthType matches this literal are checked against
            // IDValidationRule; others pass whatever their IdNumber is.
            var invalidSigner = vm.Signers.FirstOrDefault(s => s.AuthType == "תעודת זהות" && 
                                                               !IDValidationRule.Instance.Validate(s.IdNumber, CultureInfo.InvariantCulture).IsValid);
            if (invalidSigner != null)
            {
                return vm.Signers.IndexOf(invalidSigner);
            }

            return -1;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is UpdateParticipantsViewModel vm))
            {
                return;
            }

            var invalidSignerIdx = GetInvalidSignerFullNameIndex(vm);
            if (invalidSignerIdx >= 0)
            {
                MetroDataGrid.ScrollIntoView(MetroDataGrid.Items[invalidSignerIdx]);
                MessageBox.Show($"לחותם בשורה {invalidSignerIdx} חסר שם, יש לוודא שיש שם לכל חותם");
                return;
            }

            invalidSignerIdx = GetInvalidSignerIdNumberIndex(vm);
            if (invalidSignerIdx >= 0)
            {
                MetroDataGrid.ScrollIntoView(MetroDataGrid.Items[invalidSignerIdx]);
                MessageBox.Show($"תעודת זהות בשורה {invalidSignerIdx} לא תקינה, יש לוודא שכל תעודות הזהות תקינות");
                return;
            }

            foreach (var signer in vm.Signers.Where(s => s.Certificate == null))
            {
                // Generation runs without being awaited, so the dialog closes before the
                // certificates exist. Each lambda captures its own loop variable, and a failed
                // generation leaves Certificate null.
                var _ = Task.Run(() =>
                {
                    signer.Certificate = CertificateGenerator.GenerateCertificateWithKey(signer);
                });
            }

            DialogResult = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (DataContext is UpdateParticipantsViewModel vm)
            {
                if (GetInvalidSignerFullNameIndex(vm) >= 0 || GetInvalidSignerIdNumberIndex(vm) >= 0)
                {
                    // When a check fails, the result is set to false and base.OnClosing is
                    // skipped.
                    DialogResult = false;
                    return;
                }
                else
                {
                    DialogResult = true;
                }
            }

            base.OnClosing(e);
        }
    }
}
