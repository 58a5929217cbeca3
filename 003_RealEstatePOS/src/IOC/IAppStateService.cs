/*
 * Application-wide state: a participants subject, the current participants, which
 * PdfIdentificationParts reads for signers, the working mode, and a concurrent map of modified
 * files.
 */
using RealEstatePOS.Classes.Constants;
using RealEstatePOS.Models;
using System.Collections.Concurrent;
using System.Reactive.Subjects;

namespace RealEstatePOS.IOC
{
    public interface IAppStateService
    {
        ISubject<ParticipantsInfo> SignerInfosSub { get; set; }
        ParticipantsInfo CurrentParticipants { get; set; }
        WorkingMode CurrentWorkingMode { get; set; }
        ConcurrentDictionary<string, string> ModifiedFiles { get; }
    }
}
