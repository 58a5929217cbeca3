/*
 * Loads all lawyers from the database service into an observable collection bound to the grid, so
 * rows the user adds or edits change that collection directly. Save commits the pending cell edit
 * and writes the collection back.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using RealEstatePOS.IOC;
using RealEstatePOS.ViewModels.ParticipantsDialogs;

namespace RealEstatePOS.Controls
{
    /// <summary>The lawyers database: listed, added to and edited here, saved with Save.</summary>
    public partial class ManageLawyersDialog : Window
    {
        private readonly IDbService _dbService = DIContainer.Instance.Value.Resolve<IDbService>();
        private readonly ObservableCollection<LawyerInfo> _lawyers;

        public ManageLawyersDialog()
        {
            InitializeComponent();
            _lawyers = new ObservableCollection<LawyerInfo>(_dbService.GetLawyers());
            grid.ItemsSource = _lawyers;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            grid.CommitEdit();
            // Rows with a blank license number, such as an added row left empty, are skipped. The
            // dialog stays open after the confirmation message.
            _dbService.SaveLawyers(_lawyers.Where(l => !string.IsNullOrWhiteSpace(l.LicenseNumber)).ToArray());
            MessageBox.Show("נשמר");
        }
    }
}
