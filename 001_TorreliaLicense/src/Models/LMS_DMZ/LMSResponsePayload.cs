using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Torrelia.License.Models.License;

namespace Torrelia.License.Models.LMS_DMZ
{
    /// <summary>
    /// Flattened view of a UsageInformation holding the license terms only. It carries none of the
    /// signature, file details, property usage, deactivation flag or ping bookkeeping.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class LMSResponsePayload
    {
        /// <summary>
        /// Leaves every property at its default, so Hash, VerifiedAgainst, LicenseProperty and
        /// WebLicenseDetails stay null.
        /// </summary>
        public LMSResponsePayload()
        {

        }

        /// <summary>
        /// The source must not be null. The arrays, the dictionary and WebLicenseDetails are shared
        /// with the source, not copied, so changing their contents through either object shows in
        /// both.
        /// </summary>
        public LMSResponsePayload(UsageInformation LMSResponse)
        {
            ConnectedToTheNetwork = LMSResponse.ConnectedToTheNetwork;
            CreationTime = LMSResponse.CreationTime;
            LicenseProperty = LMSResponse.LicenseProperty;
            ExpirationTime = LMSResponse.ExpirationTime;
            CustumerId = LMSResponse.CustumerId;
            LicenseId = LMSResponse.LicenseId;
            DeactivationKey = LMSResponse.DeactivationKey;
            Hash = LMSResponse.Hash;
            Type = LMSResponse.Type;
            IsTrial = LMSResponse.IsTrial;
            VerifiedAgainst = LMSResponse.VerifiedAgainst;
            LicenseStrength = LMSResponse.LicenseStrength;
            LicenseTypeName = LMSResponse.LicenseTypeName;
            WebLicenseDetails = LMSResponse.WebLicenseDetails;
        }

        /// <summary>
        /// When true, ToString also prints WebLicenseDetails, which then must not be null.
        /// </summary>
        public bool ConnectedToTheNetwork { get; set; }

        /// <summary>
        /// The local machine DateTime that the license was created
        /// </summary>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// A set of custom properties. The main use is for certificates that used by the Security team.
        /// For example: Two ssl certificate with specific FQDN and wildcard.
        /// </summary>
        public Dictionary<string, LicenseParameters> LicenseProperty { get; set; }

        /// <summary>
        /// The date and time that this license is expired
        /// </summary>
        public DateTime ExpirationTime { get; set; }

        /// <summary>
        /// The identifier of the customer/profile
        /// </summary>
        public string CustumerId { get; set; }

        /// <summary>
        /// The identifier of the product
        /// </summary>
        public string LicenseId { get; set; }

        /// <summary>
        /// The deactivation code of the license
        /// </summary>
        public string DeactivationKey { get; set; }

        /// <summary>
        /// The list of the user+machine in a hash format
        /// </summary>
        public string[] Hash { get; set; }

        /// <summary>
        /// An integer field that contains the type of the license as one of the supported types
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// Return yes/no if the license is trial
        /// </summary>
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

        /// <summary>
        /// Printed by ToString only when ConnectedToTheNetwork is true.
        /// </summary>
        public WebLicenseDetails WebLicenseDetails { get; set; }



        /// <summary>
        /// A null Hash or VerifiedAgainst prints as an empty field. Booleans join as "True,False".
        /// </summary>
        public override string ToString()
        {
            string hashes = (Hash != null) ? String.Join(",", Hash) : string.Empty;
            string VerifiedAgainstString = (VerifiedAgainst != null) ? string.Join(",", VerifiedAgainst) : string.Empty;
            if (ConnectedToTheNetwork)
            {
                // The escaped slashes are literal, so dates print as month/day/year with "/"
                // whatever the current culture's date separator.
                return $@"CreationTime: {CreationTime.ToString(@"MM\/dd\/yyyy HH:mm")},
                    ConnectedToTheNetwork: {ConnectedToTheNetwork},
                    ExpirationTime: {ExpirationTime.ToString(@"MM\/dd\/yyyy HH:mm")},
                    CustumerId: {CustumerId},
                    LicenseId: {LicenseId},
                    DeactivationKey: {DeactivationKey},
                    Hash: {hashes},
                    Type: {Type},
                    IsTrial: {IsTrial},
                    VerifiedAgainst: {VerifiedAgainstString},
                    LicenseStrength: {LicenseStrength},
                    LicenseTypeName: {LicenseTypeName},
                    WebLicenseDetails.DaysToCheckActiveLicense: {this.WebLicenseDetails.DaysToCheckActiveLicense},
                    WebLicenseDetails.DaysToCheckNonActiveLicense: {this.WebLicenseDetails.DaysToCheckNonActiveLicense},
                    WebLicenseDetails.MaxFailedAttempts: {this.WebLicenseDetails.MaxFailedAttempts}";
            }
            else
            {
                return $@"CreationTime: {CreationTime.ToString(@"MM\/dd\/yyyy HH:mm")},
                    ConnectedToTheNetwork: {ConnectedToTheNetwork},
                    ExpirationTime: {ExpirationTime.ToString(@"MM\/dd\/yyyy HH:mm")},
                    CustumerId: {CustumerId},
                    LicenseId: {LicenseId},
                    DeactivationKey: {DeactivationKey},
                    Hash: {hashes},
                    Type: {Type},
                    IsTrial: {IsTrial},
                    VerifiedAgainst: {VerifiedAgainstString},
                    LicenseStrength: {LicenseStrength},
                    LicenseTypeName: {LicenseTypeName}";
            }

        }
    }
}
