/*
 * Public licensing contract. It covers starting up from user info (optionally updating the licence
 * server), building an offline request, online and offline activation, deactivation (plain or with
 * a key), reset, validation and expiry checks, the machine check, and reading, updating or
 * overriding the usage of licence properties. Property reads return stored LicensePropertyDB
 * records, and updates report an UpdateKeyResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Torrelia.License.DAL;
using Torrelia.License.Enums;
using Torrelia.License.Models;
using Torrelia.License.Models.License;
using Torrelia.License.SDK.Models.License;

namespace Torrelia.License.Interfaces
{
    /// <summary>
    /// The public licensing calls that Manager offers.
    /// </summary>
    public interface ILicenseManager
    {
        Task<LicenseResponse> Init(UserInfo userInfo, bool updateDMZ = false);
        OfflineLmsRequest ApplyOfflineRequest(UserInfo userInfo);
        bool IsLicenseBelongToCurrentMachine();
        LicenseStatus Activate(string license, bool storeLicenseInLMSDMZ = false);
        LicenseStatus Deactivate();
        LicenseExpiration ValidateExpirationTime();
        UpdateKeyResult UpdatePropertyUsage(string key, object input);
        UpdateKeyResult UpdatePropertyUsageShareable(string key, object input);
        UpdateKeyResult OverridePropertyUsage(string key, object input);
        IEnumerable<LicensePropertyDB> GetLicenseProperties(string propertyKey = "");
        UserInfo GetUserInfo();
        LicenseDeactivation DeactivateWithKey();
        LicenseStatusAndValidity Validate(ValidateLicenseRequest checkLicenseRequest);
        LicenseActivationResult ActivateOffline(ActivateLicenseRequest license);
        LicenseActivationResult ActivateOnline(ActivateLicenseRequest license);
        LicenseStatus Reset();
    }
}
