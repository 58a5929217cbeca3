/*
 * Carries the message text for an info dialog as Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RealEstatePOS.ViewModels.Messages.UI
{
    class ShowInfoDialogMsg : ValueChangedMessage<string>
    {
        public ShowInfoDialogMsg(string message) : base(message)
        {

        }
    }
}
