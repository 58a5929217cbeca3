/*
 * Internal request data: user and machine info, a request hash, an integer license type and a
 * product id, all settable only within this assembly.
 */
using Torrelia.License.Models.LMS_DMZ;

namespace Torrelia.License.Models.License
{
    internal class LicenseRequest
    {
        internal UserInfo UserInfo { get; set; }
        internal MachineInfo MachineInfo { get; set; }

        internal string RequestHash { get; set; }

        internal int LicenseType { get; set; }

        internal string ProductId { get; set; }


      
    }
}
