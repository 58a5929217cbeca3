/*
 * Status, expiry, deactivation and counter details of a license.
 */
using Torrelia.License.Enums;
using System;
using System.Collections.Generic;

namespace Torrelia.License.Models.License
{
    public class LicenseStatusAndValidity
    {
        public LicenseStatuses Status { get; set; }

        public DateTime ExpirationDate { get; set; }
        public DateTime DeactivationDate { get; set; }

        public string DeactivationKey { get; set; }
        public List<LicenseCounterUsage> Counters { get; set; }
        public int PermissionsCount { get; set; }

        /// <summary>
        /// Gives a fresh instance Unknown status, DateTime.MinValue dates, an empty key, an empty
        /// counter list and zero permissions, so nothing on it starts as null.
        /// </summary>
        public LicenseStatusAndValidity()
        {
            ExpirationDate = DateTime.MinValue;
            DeactivationDate = DateTime.MinValue;
            Status = LicenseStatuses.Unknown;
            DeactivationKey = string.Empty;
            Counters = new List<LicenseCounterUsage>();
            PermissionsCount = 0;
        }
    }
}
