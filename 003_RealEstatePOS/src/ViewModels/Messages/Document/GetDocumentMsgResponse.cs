/*
 * One reply to GetDocumentMsg: a file path together with its document bytes.
 */
namespace RealEstatePOS.ViewModels.Messages.Document
{
    public class GetDocumentMsgResponse
    {
        public string FilePath { get; set; }
        public byte[] Document { get; set; }
    }
}
