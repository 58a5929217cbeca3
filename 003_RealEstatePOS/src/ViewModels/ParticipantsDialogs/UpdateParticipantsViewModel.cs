/*
 * View model holding an observable list of signers that starts empty; adding or removing a signer
 * raises collection-change notices, but assigning a new Signers collection raises none.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RealEstatePOS.IOC;
using RealEstatePOS.Models;
using System.Collections.ObjectModel;

namespace RealEstatePOS.ViewModels.ParticipantsDialogs
{
    public class UpdateParticipantsViewModel : ObservableRecipient
    {
        public ObservableCollection<SignerInfo> Signers { get; set; } = new ObservableCollection<SignerInfo>();

        public UpdateParticipantsViewModel()
        {
        }
    }
}
