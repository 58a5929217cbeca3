/*
 * Carries a single busy flag as Value to recipients registered on the messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using RealEstatePOS.IOC;
using RealEstatePOS.ViewModels.Messages.Document;

namespace RealEstatePOS.ViewModels.Messages.UI
{
    class BusyEventMsg : ValueChangedMessage<bool>
    {
        public BusyEventMsg(bool value) : base(value)
        {
        }
    }
}
