/*
 * Outcome of activating a license: its status, expiration, counter usage and permission count. A
 * new instance starts Unverified, with an empty counter list, zero permissions and
 * DateTime.MinValue as its expiration.
 */
using Torrelia.License.Enums;
using System;
using System.Collections.Generic;

namespace Torrelia.License.Models.License
{
    public class LicenseActivationResult
    {
        public LicenseStatus Status { get; set; }
        public DateTime ExpirationDate { get; set; }
        public List<LicenseCounterUsage> Counters { get; set; }
        public int PermissionsCount { get; set; }

        public LicenseActivationResult()
        {
            Status = LicenseStatus.Unverified;
            Counters = new List<LicenseCounterUsage>();
            PermissionsCount = 0;
            ExpirationDate = DateTime.MinValue;
        }
    }
}
