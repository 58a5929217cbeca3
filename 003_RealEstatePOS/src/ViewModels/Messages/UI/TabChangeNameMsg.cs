/*
 * Value holds the old path and NewPath the new one, so renaming a.pdf to b.pdf sends Value "a.pdf"
 * and NewPath "b.pdf".
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RealEstatePOS.ViewModels.Messages.UI
{
    public class TabChangeNameMsg : ValueChangedMessage<string>
    {
        public TabChangeNameMsg(string oldPath, string newPath) : base(oldPath) => NewPath = newPath;
        public string NewPath { get; set; }
    }
}
