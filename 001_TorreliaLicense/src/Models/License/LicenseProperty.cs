/*
 * A key/value license parameter with a reset interval string and the time of its last reset.
 */
using System;

namespace Torrelia.License.Models.License
{
    public class LicenseParameters
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public string ResetsEvery { get; set; }
        public DateTime LastResetDateTime { get; set; }

    }

    /// <summary>
    /// Pairs a key with a whole LicenseParameters object, whose own Key property is a separate
    /// field.
    /// </summary>
    public class LicenseProperty
    {
        public string Key { get; set; }
        public LicenseParameters Value { get; set; }

    }
}
