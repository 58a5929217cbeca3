/*
 * Wraps a licence manager from the licence library. The constructor builds it from app settings
 * and starts checking the stored licence on a background task, and CheckLicenseInfo waits for that
 * check. GenerateRequest and ActivateLicense drive a new activation, while IsLicenseActive,
 * UserInfo and ExpirationDate expose what the check or an activation found.
 */
using RealEstatePOS.Classes;
using RealEstatePOS.ViewModels.Messages;
using CommunityToolkit.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Torrelia.License;
using Torrelia.License.Enums;
using Torrelia.License.Models;
using Torrelia.License.Models.License;
using Torrelia.License.SDK.Models.License;
using log4net;
using PDFSigningApp.Classes;
using PDFSigningApp.Primitives;
using PDFSigningApp.Properties;
using System;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using static RealEstatePOS.ViewModels.Messages.LoadFileMsg;

namespace RealEstatePOS.IOC
{
    class LicenseService : ILicenseService
    {
        private readonly Manager _manager;
        private readonly ILog logger;
        private readonly Task CheckLicenseInfoTask;
        public bool IsLicenseActive { get; set; }
        public UserInfo UserInfo { get; set; }
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// The licence library over the settings license.productId, license.server (the licence
        /// server; empty for the library's own) and license.storage (by default
        /// %APPDATA%\RealEstatePOS); the stored licence is checked in the background.
        /// </summary>
        public LicenseService()
        {
            logger = LogManager.GetLogger(nameof(LicenseService));
            var settings = System.Configuration.ConfigurationManager.AppSettings;
            string storage = settings["license.storage"];
            if (string.IsNullOrEmpty(storage))
                storage = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RealEstatePOS");
            System.IO.Directory.CreateDirectory(storage);
            // Only a missing productId falls back to "RealEstatePOS"; an empty one is passed on.
            // Debug and error messages from the library go to this class's logger.
            _manager = new Manager(settings["license.productId"] ?? "RealEstatePOS", msg => logger.Debug(msg), msg => logger.Error(msg), settings["license.server"], storage);
            CheckLicenseInfoTask = Task.Run(LoadLicenseInfo);
        }

        /// <summary>
        /// Blocks the caller for at most 20 seconds; if the background check has not finished by
        /// then it returns false, otherwise it returns the check's result.
        /// </summary>
        public bool CheckLicenseInfo()
        {

            if (!CheckLicenseInfoTask.Wait(TimeSpan.FromSeconds(20)))
                return false;

            return (bool)CheckLicenseInfoTask.GetResultOrDefault();
        }

        /// <summary>
        /// Passes the user info to the manager's Init and logs the response before returning it.
        /// </summary>
        public async Task<LicenseResponse> GenerateRequest(UserInfo userInfo)
        {
            var licenseResponse = await _manager.Init(userInfo, false);
            logger.Debug(string.Format("Init result: {0}", licenseResponse));
            return licenseResponse;
        }

        /// <summary>
        /// Only an Activated status records the expiration date and marks the licence active; any
        /// other status leaves the properties as they were.
        /// </summary>
        public LicenseStatus ActivateLicense(string license)
        {
            var status = _manager.Activate(license, false);
            if (status == LicenseStatus.Activated)
            {
                var expiration = _manager.ValidateExpirationTime();
                ExpirationDate = expiration.ExpirationDate;
                IsLicenseActive = true;
            }
            return status;
        }

        /// <summary>
        /// A licence not bound to this machine fails at once. Otherwise the active flag is set
        /// before user info and expiration are read, and cleared again if the expiration lies
        /// before the local current time; any exception inside the try is logged and gives false.
        /// </summary>
        private bool LoadLicenseInfo()
        {
            if (!_manager.IsLicenseBelongToCurrentMachine())
                return false;

            try
            {
                IsLicenseActive = true;
                UserInfo = _manager.GetUserInfo();
                var expiration = _manager.ValidateExpirationTime();
                ExpirationDate = expiration.ExpirationDate;
                if (ExpirationDate < DateTime.Now)
                {
                    IsLicenseActive = false;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return false;
            }
        }

    }
}
