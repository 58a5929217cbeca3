/*
 * Holds a deactivation date with the related license and customer identifiers, with no logic.
 */
using System;
using Torrelia.License.SDK.Interfaces;

namespace Torrelia.License.Models
{
    public class DeactivationKeyInfo
    {
        public DateTime DeactivationDate { get; set; }
        public string LicenseID { get; set; }
        public string CustomerID { get; set; }
    }
}
