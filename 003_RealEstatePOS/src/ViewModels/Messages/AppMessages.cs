/*
 * Defines the message types exchanged through the CommunityToolkit messenger. Most derive from
 * ValueChangedMessage and carry one value, some with extra properties set after construction.
 * InvokeMethodMsg is a request that takes a single reply, and SignatureButtonClickedMsg is an
 * asynchronous request whose reply can be awaited.
 */
using PDFSigningApp.Interfaces;
using CommunityToolkit.Mvvm.Messaging.Messages;
using PDFSigningApp.Classes;
using PDFSigningApp.Primitives;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Media.Imaging;
using RealEstatePOS.Models;
using RealEstatePOS.ViewModels.ParticipantsDialogs;

namespace RealEstatePOS.ViewModels.Messages
{
    /// <summary>
    /// Value is the Guid of the stamp to remove.
    /// </summary>
    public class RemoveAnnotationStampMsg : ValueChangedMessage<Guid>
    {
        public RemoveAnnotationStampMsg(Guid val) : base(val) { }
    }
    /// <summary>
    /// The constructor does not set Position or StampImage; they stay null unless an object
    /// initializer fills them.
    /// </summary>
    public class AddAnnotationStampMsg : ValueChangedMessage<bool>
    {
        public AddAnnotationStampMsg(bool val) : base(val) { }
        public FieldPositionBase Position { get; set; }
        public BitmapSource StampImage { get; set; }
    }

    public class SetIdleMsg : ValueChangedMessage<bool>
    {
        public SetIdleMsg(bool value) : base(value)
        {
        }
    }
    public class DocumentLoadedMsg : ValueChangedMessage<bool>
    {
        public DocumentLoadedMsg(bool val) : base(val) { }
    }
    public class InitConnectionMsg : ValueChangedMessage<bool>
    {
        public InitConnectionMsg(bool value) : base(value)
        {
        }
    }

    /// <summary>
    /// A recipient answers through Reply, and HasReceivedResponse tells the sender whether any
    /// recipient replied. With no trailing arguments, Args is an empty array.
    /// </summary>
    public class InvokeMethodMsg : RequestMessage<object>
    {
        public InvokeMethodMsg(string methodName, params object[] args)
        {
            MethodName = methodName;
            Args = args;
        }

        public string MethodName { get; set; }
        public object[] Args { get; set; }
    }

    public class AddPictureToDocumentMsg : ValueChangedMessage<byte[]>
    {
        public AddPictureToDocumentMsg(byte[] val) : base(val) { }
    }

    public class ItemSelectedMsg : ValueChangedMessage<bool>
    {
        public ItemSelectedMsg(bool val) : base(val) { }
    }
    /// <summary>
    /// Value holds the document bytes, and FilePath names the file they belong to.
    /// </summary>
    public class ReloadFileMsg : ValueChangedMessage<byte[]>
    {
        public ReloadFileMsg(byte[] document, string filePath) : base(document) => FilePath = filePath;
        public string FilePath { get; set; }
    }

    public class PrintFileMsg : ValueChangedMessage<bool>
    {
        public PrintFileMsg(bool val) : base(val) { }
    }

    /// <summary>
    /// The constructor accepts any string; the four constants are the named save methods that can
    /// be passed as Value.
    /// </summary>
    public class SaveFileMsg : ValueChangedMessage<string>
    {
        public const string SAVE = "שמור";
        public const string SAVE_AS = "שמור בשם";
        public const string SAVE_MULTIPLE = "שמירה מרובה";
        public const string SAVE_BACKUP = "שמור גיבוי";
        public SaveFileMsg(string saveMethod) : base(saveMethod)
        {

        }
    }

    /// <summary>
    /// Value holds the raw file bytes; the other properties stay null or 0 unless an initializer
    /// sets them.
    /// </summary>
    public class LoadFileMsg : ValueChangedMessage<byte[]>
    {
        public const string HESCEM_MECHER = "הסכם מכר";
        public const string OTHER = "אחר";
        public LoadFileMsg(byte[] fileBytes) : base(fileBytes)
        {
        }

        public string FileType { get; set; }
        public string FilePath { get; set; }
        public int TotalParticipants { get; set; }
        public string DocumentType { get; set; }
    }

    public class SetActiveMsg : ValueChangedMessage<bool>
    {
        public SetActiveMsg(bool val) : base(val) { }
    }

    public class SigningStateMsg : ValueChangedMessage<bool>
    {
        public SigningStateMsg(bool isSigningMode) : base(isSigningMode)
        {

        }
    }

    public class LoadSignatureStatusMsg : ValueChangedMessage<bool>
    {
        public LoadSignatureStatusMsg(bool val) : base(val) { }
    }

    public class PictureTakenMsg : ValueChangedMessage<byte[]>
    {
        public PictureTakenMsg(byte[] val) : base(val) { }
    }

    /// <summary>
    /// The message can be awaited for the bool reply a recipient gives for the signature named by
    /// SignatureName.
    /// </summary>
    public class SignatureButtonClickedMsg : AsyncRequestMessage<bool>
    {
        public SignatureButtonClickedMsg(string sigName) => SignatureName = sigName;
        public string SignatureName { get; set; }
    }
    /// <summary>
    /// Bundles a signature field's status, field info and image for SignatureFieldEventMsg.
    /// </summary>
    public class SigData
    {
        public SigDataStatus Status { get; set; }
        public SigFieldInfo SigInfo { get; set; }
        public BitmapSource SigImage { get; set; }
    }

    public class SignatureFieldEventMsg : ValueChangedMessage<SigData>
    {
        public SignatureFieldEventMsg(SigData sigData) : base(sigData)
        {
        }
    }

    public class SignatureWindowOpenedMsg : ValueChangedMessage<bool>
    {
        public SignatureWindowOpenedMsg(bool val) : base(val)
        {
        }
    }
    /// <summary>
    /// Besides the connected flag, carries the tab id and the device serial, both set through an
    /// initializer.
    /// </summary>
    public class TabletConnectedMsg : ValueChangedMessage<bool>
    {
        public TabletConnectedMsg(bool val) : base(val)
        {
        }
        public int TabItemId { get; set; }
        public string DeviceSerial { get; set; }
    }

    /// <summary>
    /// Value is the WSResponseStatus reported for a tablet.
    /// </summary>
    public class TabletStatusMsg : ValueChangedMessage<WSResponseStatus>
    {
        public TabletStatusMsg(WSResponseStatus status) : base(status)
        {
        }
    }
}
