/*
 * Pairs a license status with an encrypted deactivation key string.
 */
using Torrelia.License.Enums;

namespace Torrelia.License.Models.License
{
    public class LicenseDeactivation
    {
        public LicenseStatus Status { get; set; }

        public string EncryptedDeactivationKey { get; set; }


    }
}
