/*
 * Requests documents from every recipient; each may add one GetDocumentMsgResponse, and the sender
 * can await the collected replies.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using RealEstatePOS.ViewModels.Messages.Document;

namespace RealEstatePOS.ViewModels.Messages.Signatures
{
    public class GetDocumentMsg : AsyncCollectionRequestMessage<GetDocumentMsgResponse>
    {
        public GetDocumentMsg()
        {
        }
    }
}
