using System;

namespace Torrelia.License.DAL
{
    /// <summary>
    /// One stored row: a licence property, time, setting or user detail, keyed by Key within its
    /// table. Value keeps its type (int, bool, string or DateTime).
    /// </summary>
    public class LicensePropertyDB
    {
        public string Key { get; set; }
        public object Value { get; set; }
        public int Usage { get; set; }
        public string ResetsEvery { get; set; }
        public DateTime LastResetDateTime { get; set; }
    }
}
