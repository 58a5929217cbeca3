/*
 * Carries a single synchronized flag as Value through the messenger.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RealEstatePOS.ViewModels.Messages.Document
{
    class SynchronizedMsg : ValueChangedMessage<bool>
    {
        public SynchronizedMsg(bool val) : base(val)
        {

        }
    }
}
