using System.Collections.Generic;
using Torrelia.License.Models.License;

namespace Torrelia.License.Models.LMS_DMZ
{
    /// <summary>
    /// The full stored license record. It holds the terms also exposed by LMSResponsePayload, plus
    /// the signature, storage location, per-property usage, deactivation flag and server ping
    /// bookkeeping.
    /// </summary>
    public class UsageInformation 
    {
        public System.DateTime UpdateTime { get; set; }

        public string Signature { get; set; }

        public FileDetails File { get; set; }


        public Dictionary<string, PropertyUses> LicensePropertyUses { get; set; }

        public bool IsDeactivated { get; set; }

        /// <summary>
        /// HttpClient.GetOnlineLicense updates this in place: a failed call adds one to
        /// NumberOfAttempts and a successful one resets it. When it is null, nothing is recorded.
        /// </summary>
        public WebLicenseUses WebLicenseUses { get; set; }

        public bool ConnectedToTheNetwork { get; set; }

        public System.DateTime CreationTime { get; set; }

        public Dictionary<string, LicenseParameters> LicenseProperty { get; set; }

        public System.DateTime ExpirationTime { get; set; }

        public string CustumerId { get; set; }

        public string LicenseId { get; set; }

        public string DeactivationKey { get; set; }

        public string[] Hash { get; set; }

        public int Type { get; set; }

        public bool IsTrial { get; set; }

        public bool[] VerifiedAgainst { get; set; }


        /// <summary>
        /// Represent how many validations must
        /// be passed for the license to work.
        /// The default value should be 2
        /// </summary>
        public int LicenseStrength { get; set; }

        /// <summary>
        /// The license type string that is represented by 'Type' attribute
        /// </summary>
        public string LicenseTypeName { get; set; }

        public WebLicenseDetails WebLicenseDetails { get; set; }
    }
}
