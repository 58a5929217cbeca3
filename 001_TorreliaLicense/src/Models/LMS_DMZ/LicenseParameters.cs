/*
 * Holds a value and its reset interval, both as strings.
 */
namespace Torrelia.License.Models.LMS_DMZ
{
    using Torrelia.License.Interfaces;

    public class LicenseParameters
    {
        public string Value { get; set; }
        public string ResetsEvery { get; set; }
    }
}
