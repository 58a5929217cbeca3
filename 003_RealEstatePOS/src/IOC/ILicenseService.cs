using System;
using System.Threading.Tasks;
using Torrelia.License.Enums;
using Torrelia.License.Models;
using Torrelia.License.SDK.Models.License;

namespace RealEstatePOS.IOC
{
    /// <summary>
    /// The program's licence: whether it is active, and the licence window's request and
    /// activation.
    /// </summary>
    public interface ILicenseService
    {
        bool IsLicenseActive { get; set; }
        UserInfo UserInfo { get; set; }
        DateTime ExpirationDate { get; set; }
        bool CheckLicenseInfo();
        Task<LicenseResponse> GenerateRequest(UserInfo userInfo);
        LicenseStatus ActivateLicense(string license);
    }
}
