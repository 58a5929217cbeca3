namespace Torrelia.License.Models.LMS_DMZ
{
    /// <summary>
    /// Holds the details on the license from server..
    /// </summary>
    public class WebLicenseDetails
    {
        /// <summary>
        /// the DaysToCheckActiveLicense fields indicates when the SDK will ping the server to query the latest license
        /// details. This is triggered by an active license (paid/ trial)
        /// </summary>
        public int DaysToCheckActiveLicense { get; set; }

        /// <summary>
        /// The DaysToCheckNonActiveLicense fields indicates when the SDK will ping the server to query the latest
        /// license details. This is triggered by a non-active license (disabled/ deactivated/ expired)
        /// </summary>
        public int DaysToCheckNonActiveLicense { get; set; }

        /// <summary>
        /// The MaxFailedAttempts fields indicates the thresh-hold for number of failed attempts to query the
        /// server for a license.
        /// If number of failed attempts exceed this number will result in the license being disabled.
        /// </summary>
        public int MaxFailedAttempts { get; set; }
    }
}
