/*
 * Carries a progress text as Value, a string that may be null.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RealEstatePOS.ViewModels.Messages.UI
{
    class BusyProgressMsg : ValueChangedMessage<string>
    {
        public BusyProgressMsg(string value) : base(value)
        {
        }
    }
}
