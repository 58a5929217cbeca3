/*
 * Defines the lawyer-signing request, its reply and a refresh signal. SignLawyerMsg carries the
 * lawyer's details and certificate to every recipient. Each recipient may add a SignLawyerResponse
 * stating success for one file path, and the sender can await all the collected replies.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using RealEstatePOS.IOC;
using RealEstatePOS.ViewModels.Messages.UI;
using RealEstatePOS.ViewModels.ParticipantsDialogs;
using System.Security.Cryptography.X509Certificates;

namespace RealEstatePOS.ViewModels.Messages.Signatures
{
    public class SignLawyerMsg : AsyncCollectionRequestMessage<SignLawyerResponse>
    {
        public SignLawyerMsg(LawyerInfo lawyerInfo, X509Certificate2 lawyerCert)
        {
            LawyerInfo = lawyerInfo;
            LawyerCert = lawyerCert;
        }
        public LawyerInfo LawyerInfo { get; set; }
        public X509Certificate2 LawyerCert { get; set; }
    }
    /// <summary>
    /// One recipient's outcome: whether signing succeeded and which file it concerned.
    /// </summary>
    public class SignLawyerResponse
    {
        public SignLawyerResponse(bool success, string filePath)
        {
            Success = success;
            FilePath = filePath;
        }
        public bool Success { get; set; }
        public string FilePath { get; set; }
    }

    public class RefreshSignaturesMsg : ValueChangedMessage<bool>
    {
        public RefreshSignaturesMsg(bool value) : base(value)
        {
        }
    }
}
