using Torrelia.License.Interfaces;

namespace Torrelia.License.SDK.Models.LMS_DMZ
{
    /// <summary>
    /// The licence server's answer to GET api/licenses/{hash}.
    /// </summary>
    internal class LicenseStatusResponse : IResponse
    {
    }
}
