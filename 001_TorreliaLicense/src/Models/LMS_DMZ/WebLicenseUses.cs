using System;

namespace Torrelia.License.Models.LMS_DMZ
{

    public class WebLicenseUses
    {
        /// <summary>
        /// Leaves both timestamps at DateTime.MinValue and the attempt count at zero.
        /// </summary>
        public WebLicenseUses()
        {

        }
        /// <summary>
        /// Starts a record as if the server had just answered: both timestamps are set to timeNow
        /// and there are no failed attempts.
        /// </summary>
        public WebLicenseUses(DateTime timeNow)
        {
            LastActiveLicense = timeNow;
            LastPing = timeNow;
            NumberOfAttempts = 0;
        }

        /// <summary>
        /// Represent the last time we successfully know the server was alive and the license was valid (remote only)
        /// </summary>
        public DateTime LastActiveLicense { get; set; }

        /// <summary>
        /// Represent the last time we pinged the server (remote only)
        /// </summary>
        public DateTime LastPing { get; set; }

        /// <summary>
        /// If server can't be reached, we count the number of failures (remote only)
        /// </summary>
        public int NumberOfAttempts { get; set; }
    }
}
