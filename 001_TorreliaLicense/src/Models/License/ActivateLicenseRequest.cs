/*
 * Carries a license string to activate, with string arrays of counters and permissions.
 */
namespace Torrelia.License.Models.License
{
    public class ActivateLicenseRequest
    {
        public string LicenseToActivate { get; set; }
        public string[] Counters { get; set; }
        public string[] Permissions { get; set; }
    }
}
