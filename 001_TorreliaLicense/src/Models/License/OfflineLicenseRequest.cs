/*
 * Internal request with user info, machine info and product id. It lacks the hash and license type
 * that LicenseRequest carries.
 */
using Torrelia.License.Models.LMS_DMZ;

namespace Torrelia.License.Models.License
{
    internal class OfflineLicenseRequest
    {
        internal UserInfo UserInfo { get; set; }
        internal MachineInfo MachineInfo { get; set; }

        internal string ProductId { get; set; }


      
    }
}
