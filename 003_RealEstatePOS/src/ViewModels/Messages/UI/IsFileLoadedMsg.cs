/*
 * Asks recipients whether the file at FilePath is loaded; the bool reply can be awaited.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RealEstatePOS.ViewModels.Messages.UI
{
    public class IsFileLoadedMsg : AsyncRequestMessage<bool>
    {
        public IsFileLoadedMsg(string filePath) => FilePath = filePath;
        public string FilePath { get; set; }
    }
}
