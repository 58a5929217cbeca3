using System;

namespace Torrelia.License.Enums
{
    /// <summary>
    /// State of the stored licence before an activation.
    /// </summary>
    [Flags]
    public enum UserLicensePreActivateStatus
    {
        Valid = 0,
        AlreadyActive = 1 << 0,
        WasActiveBefore = 1 << 1,
        NotFoundInStorage = 1 << 2
    }
}
