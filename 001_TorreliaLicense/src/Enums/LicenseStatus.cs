namespace Torrelia.License.Enums
{
    /// <summary>
    /// Result of a licence call. Init is 0: a request that is built but not sent keeps it.
    /// </summary>
    public enum LicenseStatus
    {
        Init,
        Unverified,
        Activated,
        Deactivated,
        Valid,
        Expired,
        InputError,
        InternalError,
        CorruptedLicense,
        ClientDatabaseError,
        LicenseActivatedBefore,
        LicenseNotFound,
        NoSignature,
        WrongSignature,
        WrongMachineData,
        DifferentLicenses,
        DMZRequestFailed,
        DMZConnectionError,
        DMZGeneralError,
        DMZLicenseNotFound,
        DMZWrongMachineData,
        DMZHashShouldBeNull,
        DMZNoHashes,
        DMZLicenseAlreadyDeactivated,
        CustomerLicenseAlreadyDeactivated,
        CustomerLicenseCurrentlyActiveOrWasActiveBefore
    }
}
