using Torrelia.License.Enums;

namespace Torrelia.License.SDK.Models.License
{
    /// <summary>
    /// Result of Init: the status and the encrypted request to hand to the licence server.
    /// </summary>
    public class LicenseResponse
    {
        public LicenseStatus Status { get; set; }
        public string HashedLicenseRequest { get; set; }

        public override string ToString() => $"Status: {Status}, HashedLicenseRequest: {HashedLicenseRequest}";
    }

    /// <summary>
    /// Result of ApplyOfflineRequest: the status and the encrypted request for offline activation.
    /// </summary>
    public class OfflineLmsRequest
    {
        public LicenseStatus Status { get; set; }
        public string EncryptedLmsRequest { get; set; }
    }
}
