/*
 * Reports whether the file at FilePath is modified: Value holds the flag and FilePath names the
 * file.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RealEstatePOS.ViewModels.Messages.Document
{
    class DocModifiedMsg : ValueChangedMessage<bool>
    {
        public DocModifiedMsg(bool isModified, string filePath) : base(isModified) => FilePath = filePath;
        public string FilePath { get; set; }
    }
}
