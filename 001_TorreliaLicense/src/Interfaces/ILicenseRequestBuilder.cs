/*
 * Declares the license operations one builder handles: gathering user and machine details,
 * producing and sending a hashed request, activating online, offline or asynchronously, validating
 * expiry and machine ownership, deactivating or resetting, and reading or changing stored license
 * properties.
 */
using Torrelia.License.DAL;
using Torrelia.License.Enums;
using Torrelia.License.Models;
using Torrelia.License.Models.License;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torrelia.License.Interfaces
{
    internal interface ILicenseRequestBuilder
    {
        void AddUserInformation(UserInfo userInfo);

        void AddMachineInformation();

        string GetHashedRequest();

        /// <summary>
        /// The only asynchronous activation member; its flag is optional and is false when omitted.
        /// </summary>
        Task<LicenseStatus> Activate(string license, bool storeInLMSDMZ = false);

        bool IsLicenseBelongToCurrentMachine();

        LicenseStatus Deactivate();

        License.Models.License.LicenseExpiration ValidateExpirationTime();

        Task<IResponse> SendRequest(string hashRequest);

        IEnumerable<LicensePropertyDB> GetProperties(string key);

        /// <summary>
        /// UpdateProperty, OverrideProperty and UpdatePropertyShareable share one signature, so
        /// only their implementations tell them apart.
        /// </summary>
        UpdateKeyResult UpdateProperty(string key, object input);

        UpdateKeyResult OverrideProperty(string key, object input);

        void SaveUserInfo(UserInfo userInfo);

        UserInfo GetUserInfo();

        LicenseDeactivation DeactivateWithKey();

        LicenseStatusAndValidity Validate(ValidateLicenseRequest checkLicenseRequest);

        string GetOfflineLicenseRequest(OfflineLicenseRequest licenseRequest);

        LicenseActivationResult ActivateOffline(ActivateLicenseRequest licenseToActivate);

        LicenseActivationResult ActivateOnline(ActivateLicenseRequest licenseToActivate);

        UpdateKeyResult UpdatePropertyShareable(string key, object input);

        LicenseStatus Reset();
    }
}
