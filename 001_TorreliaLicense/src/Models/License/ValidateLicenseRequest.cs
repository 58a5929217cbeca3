/*
 * Carries a validation type along with string arrays of counters and permissions.
 */
using Torrelia.License.Enums;

namespace Torrelia.License.Models.License
{
    public class ValidateLicenseRequest
    {
        public LicenseValidationType ValidationType { get; set; }
        public string[] Counters { get; set; }
        public string[] Permissions { get; set; }
    }
}
