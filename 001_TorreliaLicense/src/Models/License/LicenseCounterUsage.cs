/*
 * Usage of one counter: its maximum, its used amount, a reset interval stored as a string, and the
 * time of its last reset.
 */
using System;

namespace Torrelia.License.Models.License
{
    public class LicenseCounterUsage
    {
        public string CounterName { get; set; }
        public int MaxCount { get; set; }
        public int UsedCount { get; set; }
        public string ResetsEvery { get; set; }
        public DateTime LastResetDateTime { get; set; }
    }
}
