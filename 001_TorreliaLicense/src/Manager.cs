/*
 * Exposes the ILicenseManager API by logging through caller-supplied callbacks and forwarding each
 * operation to one LicenseBuilder created in the constructor. Init and ApplyOfflineRequest first
 * check UserInfo with InputValidators, then build a hashed or offline request and return it
 * together with a status. Init, ApplyOfflineRequest, IsLicenseBelongToCurrentMachine, Activate,
 * ActivateOffline and ActivateOnline turn exceptions into a status, false or a fallback result.
 * Deactivate, Reset, Validate, the property calls and the other pass-through methods let builder
 * exceptions reach the caller. The two constructors differ only in the shareable flag given to the
 * builder.
 */
using Torrelia.License.Enums;
using Torrelia.License.Handlers;
using Torrelia.License.Interfaces;
using Torrelia.License.Models;
using Torrelia.License.Models.License;
using Torrelia.License.SDK.Handlers;
using Torrelia.License.SDK.Models.License;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Torrelia.License
{
    public class Manager : ILicenseManager
    {
        #region FIELDS
        /// <summary>
        /// Set once in the constructor, so Init, activation, validation and property calls all act
        /// on the same builder object.
        /// </summary>
        private ILicenseRequestBuilder _licenseBuilder;

        /// <summary>
        /// The constructor replaces a null callback with a no-op lambda, so this field and
        /// _logDebug are never null afterwards; direct calls and ?.Invoke behave the same.
        /// </summary>
        private Action<string> _logError;
        private Action<string> _logDebug;

        /// <summary>
        /// Replaced with a new LicenseResponse on every Init call and returned from it, so it holds
        /// only the latest Init outcome.
        /// </summary>
        private LicenseResponse license { get; set; }
        /// <summary>
        /// Replaced with a new OfflineLmsRequest on every ApplyOfflineRequest call.
        /// </summary>
        private OfflineLmsRequest lmsRequestData { get; set; }

        private readonly string _dmzUrl;
        private string _productID;
        private readonly string _dbPath;
        /// <summary>
        /// 60 × 1000 ms is one minute; × 60 × 24 × 7 gives 604,800,000 ms, one week, which fits
        /// within int's limit of 2,147,483,647.
        /// </summary>
        private const int WEEK_MILLISECONDS = 60 * 1000 * 60 * 24 * 7;

        #endregion FIELDS

        #region ctor
        /// <summary>
        /// Same as the other constructor with isShareable fixed to false.
        /// </summary>
        public Manager(string productID, Action<string> logDebug = null, Action<string> logError = null, string dmzUrl = null, string storagePath = null)
        {
            _productID = productID;
            _dbPath = storagePath;

            // The builder receives the callbacks as passed, possibly null, not the no-op
            // replacements assigned on the next lines.
            _licenseBuilder = new LicenseBuilder(productID, logDebug, logError, dmzUrl, storagePath, false);
            _logError = logError ?? ((string text) => { });
            _logDebug = logDebug ?? ((string text) => { });


            _dmzUrl = dmzUrl;
        }


        /// <summary>
        /// isShareable is handed only to LicenseBuilder; Manager keeps no copy of it.
        /// </summary>
        public Manager(string productID, bool isShareable, Action<string> logDebug = null, Action<string> logError = null, string dmzUrl = null, string storagePath = null)
        {
            _productID = productID;
            _dbPath = storagePath;

            _licenseBuilder = new LicenseBuilder(productID, logDebug, logError, dmzUrl, storagePath, isShareable);
            _logError = logError ?? ((string text) => { });
            _logDebug = logDebug ?? ((string text) => { });


            _dmzUrl = dmzUrl;
        }
        #endregion ctor

        #region interface implementation

        #region  License Section

        /// <summary>
        /// Valid input: user data, then machine data, go to the builder, the hashed request is read
        /// into the response, and the user info is saved. With updateDMZ the hash is also sent,
        /// giving Init on 200 OK or DMZRequestFailed otherwise. Without it, this method sets no
        /// status. Invalid input gives Unverified. Any exception gives DMZRequestFailed, even when
        /// no request was sent.
        /// </summary>
        public async Task<LicenseResponse> Init(UserInfo userInfo, bool updateDMZ = false)
        {
            license = new LicenseResponse();
            try
            {
                if (InputValidators.ValidUserInfo(userInfo))
                {
                    // The whole UserInfo, including name, email and phone, is serialized with
                    // Newtonsoft.Json into the debug log.
                    _logDebug($"Torrelia.License | Generate request for user info = {Newtonsoft.Json.JsonConvert.SerializeObject(userInfo)}");
                    _licenseBuilder.AddUserInformation(userInfo);
                    _licenseBuilder.AddMachineInformation();
                    // The hash is read only after both user and machine information have been
                    // added to the builder.
                    license.HashedLicenseRequest = _licenseBuilder.GetHashedRequest();

                    _licenseBuilder.SaveUserInfo(userInfo);

                    if (updateDMZ)
                    {
                        var res = await _licenseBuilder.SendRequest(license.HashedLicenseRequest) as Models.LMS_DMZ.HttpResponse;
                        // Only the status code is examined: any code other than 200 OK, for
                        // example 201 Created, counts as a failed DMZ update.
                        if (res.HttpStatusCode == System.Net.HttpStatusCode.OK)
                        {
                            license.Status = LicenseStatus.Init;
                            _logDebug($"Torrelia.License | License status {license.Status}");
                        }
                        else
                        {
                            _logError($"Torrelia.License | Failed to update DMZ-  {res.HttpStatusCode}");
                            license.Status = LicenseStatus.DMZRequestFailed;
                        }
                    }
                }
                else
                {
                    _logError($"Torrelia.License | UserInfo is invalid {Newtonsoft.Json.JsonConvert.SerializeObject(userInfo)}");
                    license.Status = LicenseStatus.Unverified;
                }
            }
            catch (Exception ex)
            {
                _logError($"Torrelia.License | {ex}");
                license.Status = LicenseStatus.DMZRequestFailed;
            }
            return license;
        }

        /// <summary>
        /// Builds an offline request from the constructor's product id, the given user info and the
        /// machine criteria, and stores the builder's string as EncryptedLmsRequest. Status is Init
        /// on success, InputError for invalid user info, and InternalError on any exception. These
        /// names differ from the ones Init uses for the same cases.
        /// </summary>
        public OfflineLmsRequest ApplyOfflineRequest(UserInfo userInfo)
        {
            lmsRequestData = new OfflineLmsRequest();
            try
            {
                if (InputValidators.ValidUserInfo(userInfo))
                {
                    _logDebug($"Torrelia.License | Apply request for user info = {Newtonsoft.Json.JsonConvert.SerializeObject(userInfo)}");
                    // The machine criteria list comes from
                    // ReflectionHandler<IMachineCriteria>.GetModels with the error logger, not
                    // from the builder's AddMachineInformation.
                    OfflineLicenseRequest licenseData = new OfflineLicenseRequest
                    {
                        ProductId = _productID,
                        UserInfo = userInfo,
                        MachineInfo = new MachineInfo
                        {
                            MachineCriteria = ReflectionHandler<IMachineCriteria>.GetModels(_logError)
                        }
                    };
                    lmsRequestData.EncryptedLmsRequest = _licenseBuilder.GetOfflineLicenseRequest(licenseData);
                    lmsRequestData.Status = LicenseStatus.Init;
                }
                else
                {
                    _logError($"Torrelia.License | Apply request - UserInfo is invalid {Newtonsoft.Json.JsonConvert.SerializeObject(userInfo)}");
                    lmsRequestData.Status = LicenseStatus.InputError;
                }
            }
            catch (Exception ex)
            {
                _logError($"Torrelia.License | Apply request - {ex}");
                lmsRequestData.Status = LicenseStatus.InternalError;
            }

            return lmsRequestData;
        }

        void SetAndExecuteTimer()
        {
            var checkLicenseOpertaion = new CheckLicenseStatusOpertaion();
            var checkLicenseInput = new SDK.Models.OnlineLicense.CheckValidationLicenseModel
            {
                DbPath = _dbPath,
                DMZBaseUrl = _dmzUrl,
                ProductID = _productID
            };
            TimerFactoryHandler.SetTimerOpertaionAndExecute(new TimerCheckLicenseValidation(WEEK_MILLISECONDS,
                    () => { return checkLicenseOpertaion.Opertaion(checkLicenseInput); }
                    ), checkLicenseOpertaion, checkLicenseInput, _logError);
        }

        /// <summary>
        /// Any exception from the builder is logged by message only and reported as false.
        /// </summary>
        public bool IsLicenseBelongToCurrentMachine()
        {
            try
            {
                return _licenseBuilder.IsLicenseBelongToCurrentMachine();
            }
            catch (Exception ex)
            {
                _logError?.Invoke($"Torrelia.License | Failed to validate if license belong to current machine - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Within this method the parameter named license hides the license property. A null or
        /// empty string gives CorruptedLicense without calling the builder. Otherwise the builder's
        /// task is awaited with .Result, so exceptions arrive wrapped in AggregateException, which
        /// is caught, logged by message and reported as InternalError.
        /// </summary>
        public LicenseStatus Activate(string license, bool storeLicenseInLMSDMZ = false)
        {
            try
            {
                var result = string.IsNullOrEmpty(license) == false ? _licenseBuilder.Activate(license, storeLicenseInLMSDMZ).Result : LicenseStatus.CorruptedLicense;
                _logDebug?.Invoke($"Torrelia.License | Activation result - {result}");
                return (LicenseStatus)result;
            }
            catch (Exception ex)
            {
                _logError?.Invoke($"Torrelia.License | Failed to activate license - {ex.Message}");
                return LicenseStatus.InternalError;
            }
        }

        /// <summary>
        /// No exception handling here; failures in the builder reach the caller.
        /// </summary>
        public LicenseStatus Deactivate()
        {
            _logDebug?.Invoke("Torrelia.License | Deactivate current license ");

            return _licenseBuilder.Deactivate();
        }

        /// <summary>
        /// Pass-through; exceptions from the builder are not caught.
        /// </summary>
        public LicenseExpiration ValidateExpirationTime()
        {
            _logDebug?.Invoke("Torrelia.License | Validate time");
            return _licenseBuilder.ValidateExpirationTime();
        }

        /// <summary>
        /// The value is logged through string interpolation, so its ToString text appears in the
        /// debug log, and key and value go to the builder unchanged.
        /// </summary>
        public UpdateKeyResult UpdatePropertyUsage(string key, Object input)
        {
            _logDebug($"Torrelia.License | Update property usage key - {key} with value {input}");

            return _licenseBuilder.UpdateProperty(key, input);
        }

        /// <summary>
        /// Same as UpdatePropertyUsage but calls the builder's shareable update.
        /// </summary>
        public UpdateKeyResult UpdatePropertyUsageShareable(string key, Object input)
        {
            _logDebug($"Torrelia.License | UpdatePropertyUsageShareable key - {key} with value {input}");

            return _licenseBuilder.UpdatePropertyShareable(key, input);
        }

        /// <summary>
        /// Same logging and pass-through as UpdatePropertyUsage, using the builder's override call.
        /// </summary>
        public UpdateKeyResult OverridePropertyUsage(string key, Object input)
        {
            _logDebug($"Torrelia.License | Override property usage key - {key} with value {input}");

            return _licenseBuilder.OverrideProperty(key, input);
        }

        /// <summary>
        /// The default empty key is passed to the builder as is; filtering is left to the builder.
        /// </summary>
        public IEnumerable<DAL.LicensePropertyDB> GetLicenseProperties(string propertyKey = "")
        {
            _logDebug("Torrelia.License | Getting License properties");

            return _licenseBuilder.GetProperties(propertyKey);
        }

        public UserInfo GetUserInfo()
        {
            _logDebug("Torrelia.License | Getting User Info");

            return _licenseBuilder.GetUserInfo();
        }

        /// <summary>
        /// Differs from Deactivate only in the builder method called and the LicenseDeactivation
        /// result type.
        /// </summary>
        public LicenseDeactivation DeactivateWithKey()
        {
            _logDebug?.Invoke("Torrelia.License | Deactivate current license (w/o removing license data) ");

            return _licenseBuilder.DeactivateWithKey();
        }

        public LicenseStatusAndValidity Validate(ValidateLicenseRequest checkLicenseRequest)
        {
            _logDebug?.Invoke("Torrelia.License | License validation");
            return _licenseBuilder.Validate(checkLicenseRequest);
        }

        /// <summary>
        /// On an exception it returns a result with InternalError, an empty counter list and zero
        /// permissions, so the error path never returns null.
        /// </summary>
        public LicenseActivationResult ActivateOffline(ActivateLicenseRequest license)
        {
            try
            {
                var activationResult = _licenseBuilder.ActivateOffline(license);
                _logDebug?.Invoke($"Torrelia.License | Activation result - {activationResult}");
                return activationResult;
            }
            catch (Exception ex)
            {
                _logError?.Invoke($"Torrelia.License | Failed to activate license - {ex.Message}");
                return new LicenseActivationResult
                {
                    Status = LicenseStatus.InternalError,
                    Counters = new System.Collections.Generic.List<LicenseCounterUsage>(),
                    PermissionsCount = 0
                };
            }
        }

        /// <summary>
        /// Same error handling as ActivateOffline; the builder's ActivateOnline is called
        /// synchronously here.
        /// </summary>
        public LicenseActivationResult ActivateOnline(ActivateLicenseRequest license)
        {
            try
            {
                var activationResult = _licenseBuilder.ActivateOnline(license);
                _logDebug?.Invoke($"Torrelia.License | Activation result - {activationResult}");
                return activationResult;
            }
            catch (Exception ex)
            {
                _logError?.Invoke($"Torrelia.License | Failed to activate license - {ex.Message}");
                return new LicenseActivationResult
                {
                    Status = LicenseStatus.InternalError,
                    Counters = new System.Collections.Generic.List<LicenseCounterUsage>(),
                    PermissionsCount = 0
                };
            }

        }
        /// <summary>
        /// Pass-through; the builder's result and exceptions reach the caller unchanged.
        /// </summary>
        public LicenseStatus Reset()
        {
            _logDebug?.Invoke("Torrelia.License | License Reset");
            return _licenseBuilder.Reset();
        }
        #endregion  License Section

        #endregion interface implementation
    }
}
