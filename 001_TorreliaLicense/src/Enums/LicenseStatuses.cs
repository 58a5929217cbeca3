/*
 * Bit flags for validation results. Each named value has its own bit, so several can be combined
 * with | and tested with &, and Unknown (zero) means no bit is set.
 */
using System;

namespace Torrelia.License.Enums
{
    /// <summary>
    /// Validation outcome; Validate combines several with |=.
    /// </summary>
    [Flags]
    public enum LicenseStatuses
    {
        Unknown = 0,
        Valid = 1 << 0,
        Online = 1 << 1,
        Offline = 1 << 2,
        Expired = 1 << 3,
        Deactivated = 1 << 4,
        LicenseNotFound = 1 << 5,
        LicenseStorageError = 1 << 6,
        DMZStorageError = 1 << 7,
        WrongSignature = 1 << 8,
        WrongMachineData = 1 << 9,
        DifferentLicenses = 1 << 10,
        InternalError = 1 << 11
    }
}
