/*
 * Pairs a license status with the date the license expires.
 */
using Torrelia.License.Enums;
using System;

namespace Torrelia.License.Models.License
{
    public class LicenseExpiration
    {
        public LicenseStatus Status { get; set; }

        public DateTime ExpirationDate { get; set; }

    }
}
