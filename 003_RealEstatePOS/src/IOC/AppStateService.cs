/*
 * Holds shared application state: the current participants, document type, working mode and a map
 * of modified files that several threads can use at once. Participant changes go through
 * CurrentParticipants, whose setter publishes each new value on SignerInfosSub so observers react
 * without polling.
 */
using CommunityToolkit.Mvvm.Messaging;
using RealEstatePOS.ViewModels.Messages;
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using RealEstatePOS.Classes.Constants;

namespace RealEstatePOS.IOC
{
    public class AppStateService : IAppStateService
    {
        /// <summary>
        /// A plain Subject keeps no last value, so a subscriber sees only assignments made after it
        /// subscribed and must read CurrentParticipants for the present one.
        /// </summary>
        public ISubject<Models.ParticipantsInfo> SignerInfosSub { get; set; } = new Subject<Models.ParticipantsInfo>();
        /// <summary>
        /// Starts as an empty signer array rather than null, so Participants can be enumerated
        /// before any assignment.
        /// </summary>
        private Models.ParticipantsInfo _CurrentParticipants = new Models.ParticipantsInfo { Participants = new Models.SignerInfo[0] };
        public Models.ParticipantsInfo CurrentParticipants
        {
            get
            {
                return _CurrentParticipants;
            }
            // Every assignment is pushed to SignerInfosSub.
            set
            {
                _CurrentParticipants = value;
                SignerInfosSub.OnNext(_CurrentParticipants);
            }
        }

        public string CurrentDocumentType { get; set; }

        public WorkingMode CurrentWorkingMode { get; set; }

        /// <summary>
        /// The paths that DocModifiedMsg has reported, changed or not; a save takes its path out.
        /// </summary>
        public ConcurrentDictionary<string, string> ModifiedFiles { get; private set; } = new ConcurrentDictionary<string, string>();
    }
}
