/*
 * Holds a license response: creation and expiration times, customer and license ids, hash list,
 * trial flag, property list, strength, type data, verification flags and a signature string.
 * DeactivationKey and WebLicenseDetails are typed as object, so their shape is not fixed by this
 * class.
 */
using Torrelia.License.Models.License;
using System;
using System.Collections.Generic;

namespace Torrelia.License.Models.LMS
{
    internal class LMSResponse
    {
        public bool ConnectedToTheNetwork { get; set; }
        public DateTime CreationTime { get; set; }
        public string CustumerId { get; set; }
        public object DeactivationKey { get; set; }
        public DateTime ExpirationTime { get; set; }
        public IList<string> Hash { get; set; }
        public bool IsTrial { get; set; }
        public string LicenseId { get; set; }
        public IList<LicenseProperty> LicenseProperty { get; set; }
        public int LicenseStrength { get; set; }
        public string LicenseTypeName { get; set; }
        public int Type { get; set; }
        public IList<bool> VerifiedAgainst { get; set; }
        public object WebLicenseDetails { get; set; }

        public string Signature { get; set; }
    }
}
