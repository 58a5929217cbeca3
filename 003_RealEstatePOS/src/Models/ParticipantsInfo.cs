/*
 * Wraps the array of signers that AppStateService publishes as the current participants.
 */
using System.Security.Cryptography;

namespace RealEstatePOS.Models
{
    public class ParticipantsInfo
    {
        public SignerInfo[] Participants { get; set; }
    }
}
