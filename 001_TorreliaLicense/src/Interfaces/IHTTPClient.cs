/*
 * Contract for licence-server calls at LmsDMZUrl: sending a request for a product, and storing or
 * fetching a licence by hash, all asynchronously. It also has synchronous fetch and reset of an
 * online licence by product, licence and machine-data hashes. GetOnlineLicense fills the caller's
 * UsageInformation through ref as well as returning a string.
 */
using System;
using System.Threading.Tasks;
using Torrelia.License.Enums;
using Torrelia.License.Models.LMS_DMZ;

namespace Torrelia.License.Interfaces
{
    /// <summary>
    /// Calls to the licence server (HttpClient).
    /// </summary>
    internal interface IHTTPClient
    {
        string LmsDMZUrl { get; }
        Task<IResponse> SendRequest(string request, string productID);
        Task<IResponse> StoreLicense(string hash, LicenseStatus licenseStatus);
        Task<IResponse> GetLicense(string hash);
        string GetOnlineLicense(string productId, string licenseId, string userMachineDataHashes, ref UsageInformation license, DateTime timeNow);
        string ResetOnlineLicense(string productId, string licenseId, string userMachineDataHashes);
    }
}
