/*
 * Copies the current participants from the shared app state into a collection bound to the
 * editable grid. Save commits the pending cell edit, replaces CurrentParticipants with a new
 * ParticipantsInfo, and closes with DialogResult true.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using RealEstatePOS.IOC;
using RealEstatePOS.Models;

namespace RealEstatePOS.Controls
{
    /// <summary>The current participants, edited here and kept with Save.</summary>
    public partial class ManageParticipantsDialog : Window
    {
        private readonly IAppStateService _appStateService = DIContainer.Instance.Value.Resolve<IAppStateService>();
        private readonly ObservableCollection<SignerInfo> _participants;

        public ManageParticipantsDialog()
        {
            InitializeComponent();
            // The collection holds its own copy of the list, so rows added or removed in the grid
            // reach the app state only through Save.
            _participants = new ObservableCollection<SignerInfo>(_appStateService.CurrentParticipants.Participants);
            grid.ItemsSource = _participants;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            grid.CommitEdit();
            // Participants with a blank ID number are dropped, so an added row left empty is never
            // stored.
            _appStateService.CurrentParticipants = new ParticipantsInfo { Participants = _participants.Where(p => !string.IsNullOrWhiteSpace(p.IdNumber)).ToArray() };
            DialogResult = true;
        }
    }
}
