using System;

namespace Torrelia.License.Enums
{
    /// <summary>
    /// Where Validate looks: one bit each, so a request may combine them.
    /// </summary>
    [Flags]
    public enum LicenseValidationType
    {
        Express = 1 << 0,
        AppUserStorage = 1 << 1,
        AppUserAndDmzStorages = 1 << 2
    }
}
