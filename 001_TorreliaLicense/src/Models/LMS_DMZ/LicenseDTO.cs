/*
 * Request pairing a customer hash string with a LicenseStatus value.
 */
namespace Torrelia.License.Models.LMS_DMZ
{
    using Torrelia.License.Enums;
    using Torrelia.License.Interfaces;

    internal class LicenseDTO : IRequest
    {
        public string customerHash { get; set; }        
        public LicenseStatus licenseStatus { get; set; }
    }
}
