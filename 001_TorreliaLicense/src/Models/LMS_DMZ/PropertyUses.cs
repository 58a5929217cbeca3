/*
 * Holds a property's current value, its start time and its reset interval.
 */
using System;

namespace Torrelia.License.Models.LMS_DMZ
{
    public class PropertyUses
    {
        public string CurrentValue { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan ResetEvery { get; set; }
    }
}
