/*
 * Flat request shape: product id, creation time, an array of hash strings, the user contact
 * fields, and an integer license type.
 */
using System;

namespace Torrelia.License.Models.LMS
{
    internal class LMSLicenseRequest
    {
        public string ProductId { get; set; }
        public DateTime CreationTime { get; set; }
        public string[] Hash { get; set; }
        public string Company { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Id { get; set; }
        public int LicenseType { get; set; }
    }
}
