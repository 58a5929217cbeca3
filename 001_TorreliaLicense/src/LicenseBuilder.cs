/*
 * Builds license requests and activates, validates, resets and deactivates a product license on
 * this machine. The activated license and its data live in a local store file named lms.db under
 * the storage path. Requests carry user details plus SHA-256 hashes of machine criteria and are
 * encrypted with the product ID. Activation decrypts a license string, checks its certificate
 * signature and machine hashes, then writes the property and time tables, and writes the settings
 * entry last. Validation reads these back, checks signature, machine hashes and expiry, and for
 * network-connected licenses may ask the remote service over HTTP and store updated usage
 * timestamps.
 */
using Torrelia.License.DAL;
using Torrelia.License.Enums;
using Torrelia.License.Handlers;
using Torrelia.License.Helpers;
using Torrelia.License.Interfaces;
using Torrelia.License.Models;
using Torrelia.License.Models.License;
using Torrelia.License.Models.LMS;
using Torrelia.License.Models.LMS_DMZ;
using Torrelia.License.Models.Times;
using Torrelia.License.SDK.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace Torrelia.License
{
    /// <summary>
    /// Each instance is tied to one product ID and one store path. Every Encrypt and Decrypt call
    /// here uses that product ID as key input, except GetOfflineLicenseRequest, which uses the
    /// ProductId on the caller's request.
    /// </summary>
    internal class LicenseBuilder : ILicenseRequestBuilder
    {
        /// <summary>
        /// Error and debug sinks from the caller. They are invoked directly with no null check, so
        /// both must be non-null before any method that logs runs.
        /// </summary>
        private readonly Action<string> _logError;
        private readonly Action<string> _logDebug;
        private readonly string _productID;
        /// <summary>
        /// Full path of the store file, not a directory. Validate, ValidateExpirationTime and
        /// GetProperties test it with File.Exists before they read.
        /// </summary>
        private readonly string _dbPath;
        private readonly ICrypto _cryptoHandler;
        private readonly ISerializer _serializeHandler;
        private readonly IDBConnector _dbConnector;
        private readonly IHTTPClient _httpClient;
        /// <summary>
        /// File name that the constructor joins onto the chosen storage directory.
        /// </summary>
        private const string LMS_DB_NAME = "lms.db";
        /// <summary>
        /// Static certificate loaded once from embedded resources with a password and shared by all
        /// instances. verifyLicenseDataSignature checks every license signature against it.
        /// </summary>
        private static X509Certificate2 _cert = new X509Certificate2(Resources.cert, "123456");

        /// <summary>
        /// Turns license JSON into UsageInformation objects and back, reads deactivation keys, and
        /// converts ResetsEvery strings into TimeSpan values for needsResetPropertyUsage.
        /// </summary>
        private readonly ILmsLicenseHandler _lmsLicenseHandler;

        /// <summary>
        /// Static, so UpdatePropertyShareable calls from every builder in the process run one at a
        /// time, not only calls made on the same instance.
        /// </summary>
        private static readonly object locker = new object();


        /// <summary>
        /// Creates the HTTP, crypto, JSON, license and store helpers, but reads and writes nothing
        /// yet. A null or empty storagePath falls back to the current working directory. For
        /// example, storagePath "C:\data" gives a store path of "C:\data\lms.db". isShareable is
        /// handed to the store connector unchanged.
        /// </summary>
        public LicenseBuilder(string productID, Action<string> logD, Action<string> logE, string lmsDMZUrl, string storagePath, bool isShareable)
        {
            _httpClient = new HttpClient(lmsDMZUrl, logD, logE);
            LicenseRequest = new LicenseRequest();
            _cryptoHandler = new CryptoHandler(logD, logE);
            _serializeHandler = new JsonHandler();
            _lmsLicenseHandler = new LmsLicenseHandler(logD);
            _dbPath = !string.IsNullOrEmpty(storagePath) ? storagePath : Directory.GetCurrentDirectory();
            _dbPath = Path.Combine(_dbPath, LMS_DB_NAME);
            _dbConnector = new LiteDbConnector(productID, _dbPath, logD, isShareable);
            _productID = productID;
            _logError = logE;
            _logDebug = logD;
        }

        /// <summary>
        /// Starts empty. AddUserInformation and AddMachineInformation must both run before
        /// GetHashedRequest, or that method throws.
        /// </summary>
        public LicenseRequest LicenseRequest { get; private set; }

        public void AddUserInformation(UserInfo userInfo)
        {
            // Also stamps the request with this builder's product ID, and GetHashedRequest later
            // encrypts with that ID.
            LicenseRequest.UserInfo = userInfo;
            LicenseRequest.ProductId = _productID;
        }

        public void AddMachineInformation()
        {
            // Replaces any earlier machine info with the criteria that ReflectionHandler returns
            // for IMachineCriteria. GetHashedRequest hashes the Get() value of each one.
            LicenseRequest.MachineInfo = new MachineInfo
            {
                MachineCriteria = ReflectionHandler<IMachineCriteria>.GetModels(_logError)
            };
            this._logDebug.Invoke("Torrelia.License | AddMachineInformation - Machine info :");
            foreach (IMachineCriteria machineCriteria in LicenseRequest.MachineInfo?.MachineCriteria)
            {
                // Only the type name of each criterion is logged, never its value.
                this._logDebug.Invoke("Torrelia.License | AddMachineInformation - " + machineCriteria.GetType().Name);
            }
        }

        /// <summary>
        /// Serializes the user fields and the SHA-256 hash of each machine criterion's Get() value
        /// into one request object, then encrypts the whole serialized request with the product ID.
        /// The raw criterion values are never put into the request. The returned string is the
        /// encrypted request, not a plain hash.
        /// </summary>
        public string GetHashedRequest()
        {
            // Both parts are required. Missing either one logs an error and throws
            // ArgumentNullException before anything is serialized or encrypted.
            if (LicenseRequest.UserInfo == null || LicenseRequest.MachineInfo == null)
            {
                _logError.Invoke("Torrelia.License | init user info and machine info");
                throw new ArgumentNullException("Please init user info and machine info");
            }
            // CreationTime is taken in UTC at call time, so two calls for the same user and
            // machine give different encrypted output.
            var lmsRequest = _serializeHandler.Serialize(new LMSLicenseRequest
            {
                ProductId = LicenseRequest.ProductId,
                Company = LicenseRequest.UserInfo.Company,
                CreationTime = DateTime.UtcNow,
                Email = LicenseRequest.UserInfo.Email,
                Name = LicenseRequest.UserInfo.Name,
                Phone = LicenseRequest.UserInfo.Phone,
                Hash = LicenseRequest.MachineInfo.MachineCriteria.Select(x => _cryptoHandler.ComputeSha256Hash(x.Get())).ToArray(),
                Id = LicenseRequest.UserInfo.Id
            });
            _logDebug.Invoke("Torrelia.License | GetHashedRequest - LMSLicenseRequest = " + JsonConvert.SerializeObject(lmsRequest));
            var hashResult = _cryptoHandler.Encrypt(lmsRequest, LicenseRequest.ProductId);
            _logDebug.Invoke("Torrelia.License | GetHashedRequest - hashResult = " + JsonConvert.SerializeObject(lmsRequest));
            return hashResult;
        }

        /// <summary>
        /// Builds the same payload shape as GetHashedRequest, but only from the request the caller
        /// passes in, including its own ProductId. That ProductId also feeds Encrypt. The builder's
        /// LicenseRequest is neither read nor changed.
        /// </summary>
        public string GetOfflineLicenseRequest(OfflineLicenseRequest licenseRequest)
        {
            if (licenseRequest.UserInfo == null || licenseRequest.MachineInfo == null)
            {
                _logError.Invoke("Torrelia.License | GetEncryptedOfflineRequest");
                throw new ArgumentNullException("GetEncryptedOfflineRequest: Please add user info and machine info");
            }

            var lmsRequest = _serializeHandler.Serialize(new LMSLicenseRequest
            {
                ProductId = licenseRequest.ProductId,
                Company = licenseRequest.UserInfo.Company,
                CreationTime = DateTime.UtcNow,
                Email = licenseRequest.UserInfo.Email,
                Name = licenseRequest.UserInfo.Name,
                Phone = licenseRequest.UserInfo.Phone,
                Hash = licenseRequest.MachineInfo.MachineCriteria.Select(x => _cryptoHandler.ComputeSha256Hash(x.Get())).ToArray(),
                Id = licenseRequest.UserInfo.Id
            });
            _logDebug.Invoke("Torrelia.License | GetEncryptedOfflineRequest - LMSLicenseRequest = " + JsonConvert.SerializeObject(lmsRequest));
            var hashResult = _cryptoHandler.Encrypt(lmsRequest, licenseRequest.ProductId);
            _logDebug.Invoke("Torrelia.License | GetEncryptedOfflineRequest - encrypted data = " + JsonConvert.SerializeObject(lmsRequest));
            return hashResult;
        }

        /// <summary>
        /// Takes an encrypted license string and decrypts it with the product ID. It refuses a
        /// string identical to the one already stored, then verifies the signature and machine
        /// hashes. On success it writes properties, times and the raw license string through the
        /// non-shareable store calls. An exception outside the inner store read becomes InputError.
        /// </summary>
        public async Task<LicenseStatus> Activate(string license, bool storeInLMSDMZ = false)
        {
            try
            {
                var data = _cryptoHandler.Decrypt(license, _productID);
                _logDebug.Invoke("Torrelia.License | Activate - Decrypt data : " + data);
                var licenseData = _serializeHandler.Deserialize<LMSResponse>(data);
                // The debug line prints LicenseStrength + 1 next to the number of true
                // VerifiedAgainst flags. A strength of 2 prints "verify 3".
                _logDebug.Invoke($"Torrelia.License | Activate - License product Verified by configuration:  verify {licenseData?.LicenseStrength + 1} out {licenseData?.VerifiedAgainst?.Where(x => x)?.Count()}");
                try
                {
                    // Only an exact string match with the stored encrypted license counts as a
                    // repeat. A store read failure returns ClientDatabaseError here rather than
                    // falling through to InputError.
                    var repetitiveEncryptedData = _dbConnector
                        .Read(Consts.LicenseSettings, Consts.UserMachineLicense)?.FirstOrDefault();
                    if (repetitiveEncryptedData != null && repetitiveEncryptedData.Value.ToString() == license)
                        return LicenseStatus.LicenseActivatedBefore;
                }
                catch (Exception e)
                {
                    _logError.Invoke("Torrelia.License | Activation exception  - " + e.Message);
                    return LicenseStatus.ClientDatabaseError;
                }

                LicenseStatus signatureStatus;
                // Passing the decrypted JSON with a null object makes the signature check
                // deserialize the JSON itself through the license handler.
                if (!verifyLicenseDataSignature(data, null, out signatureStatus))
                {
                    _logError.Invoke("Torrelia.License | Activate - Wrong signature");
                    return signatureStatus;
                }

                // VerifyHash compares the license's machine hashes with this machine, using
                // LicenseStrength. A false result leaves the store untouched and returns
                // Unverified.
                var isValid = _cryptoHandler.VerifyHash(licenseData.Hash, licenseData.LicenseStrength);
                if (isValid)
                {
                    // Property rows take the date part of the license CreationTime. Creation and
                    // expiration times are also stored as dates only.
                    _dbConnector.CreateBulk(Consts.LicenseProperties, LicenseParser.ParseToDatabase(licenseData.LicenseProperty, licenseData.CreationTime.Date));
                    _dbConnector.CreateBulk(Consts.LicenseTimes, new List<LicensePropertyDB>
                    {
                        new LicensePropertyDB{Key = Consts.CreationTime,Value = licenseData.CreationTime.Date},
                        new LicensePropertyDB{Key = Consts.ExpirationTime,Value = licenseData.ExpirationTime.Date}
                    });
                    // The settings row keeps the encrypted string exactly as received. Every later
                    // read must decrypt it again with the same product ID.
                    _dbConnector.Create(Consts.LicenseSettings, new LicensePropertyDB { Key = Consts.UserMachineLicense, Value = license });

                    if (storeInLMSDMZ)
                    {
                        // Machine hashes are joined with commas and sent to the remote store. A
                        // non-OK status returns InternalError, but the local tables written above
                        // stay in place.
                        var response = await _httpClient.StoreLicense(string.Join(",", licenseData.Hash.ToArray()), LicenseStatus.Activated) as HttpResponse;
                        if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                            return LicenseStatus.Activated;

                        _logError.Invoke($"Torrelia.License | Failed to store license in LMS-DMZ- HttpResult  - {response.HttpStatusCode}");
                        return LicenseStatus.InternalError;
                    }

                    return LicenseStatus.Activated;
                }
                else
                {
                    return LicenseStatus.Unverified;
                }
            }
            catch (Exception ex)
            {
                _logError.Invoke($"Torrelia.License | {ex}");
                return LicenseStatus.InputError;
            }
        }

        /// <summary>
        /// The pre-check reads the shareable settings entry. If a stored license has no
        /// deactivation key, or the same license ID was deactivated before, activation is refused
        /// with CustomerLicenseCurrentlyActiveOrWasActiveBefore. A store failure during the check
        /// returns ClientDatabaseError.
        /// </summary>
        public LicenseActivationResult ActivateOffline(ActivateLicenseRequest licenseToActivate)
        {
            var activationResult = new LicenseActivationResult();
            UserLicensePreActivateStatus userLicensePreActivateStatus = UserLicensePreActivateStatus.Valid;
            try
            {
                userLicensePreActivateStatus = isCustomerLicenseIsActiveOrWasActiveBefore(licenseToActivate);
            }
            catch (Exception e)
            {
                _logError.Invoke("Torrelia.License | isCustomerLicenseActive exception  - " + e.Message);
                activationResult.Status = LicenseStatus.ClientDatabaseError;
                return activationResult;
            }

            // Flag test. AlreadyActive or WasActiveBefore blocks activation. NotFoundInStorage and
            // Valid fall through to activation.
            if ((userLicensePreActivateStatus & (UserLicensePreActivateStatus.AlreadyActive | UserLicensePreActivateStatus.WasActiveBefore)) != 0)
            {
                activationResult.Status = LicenseStatus.CustomerLicenseCurrentlyActiveOrWasActiveBefore;
                return activationResult;
            }

            // activateLicense writes its outcome, counters and permissions into activationResult
            // through the ref parameter.
            activateLicense(licenseToActivate, ref activationResult);
            return activationResult;
        }

        /// <summary>
        /// Runs the same pre-check as ActivateOffline, then talks to the remote service twice. The
        /// first fetch uses the license ID and an empty hash. The second fetch sends this machine's
        /// hash. The second payload is stamped with a new WebLicenseUses, re-encrypted and passed
        /// to activateLicense, so the stored license is this reworked payload, not the caller's
        /// string.
        /// </summary>
        public LicenseActivationResult ActivateOnline(ActivateLicenseRequest licenseToActivate)
        {
            var activationResult = new LicenseActivationResult();
            UserLicensePreActivateStatus userLicensePreActivateStatus = UserLicensePreActivateStatus.Valid;
            try
            {
                userLicensePreActivateStatus = isCustomerLicenseIsActiveOrWasActiveBefore(licenseToActivate);
            }
            catch (Exception e)
            {
                _logError.Invoke("Torrelia.License | isCustomerLicenseActive exception  - " + e.Message);
                activationResult.Status = LicenseStatus.ClientDatabaseError;
                return activationResult;
            }

            if ((userLicensePreActivateStatus & (UserLicensePreActivateStatus.AlreadyActive | UserLicensePreActivateStatus.WasActiveBefore)) != 0)
            {
                activationResult.Status = LicenseStatus.CustomerLicenseCurrentlyActiveOrWasActiveBefore;
                return activationResult;
            }

            try
            {
                var timeFromDMZ = TimeHandler.GetDateTime(); //used to timestamp last usage of the license
                UsageInformation dmzLic = null;

                _logDebug.Invoke($"Torrelia.License | ActivateOnline - 1 DMZ before http call: 'api/License/Get/': product ID: {_productID}, license ID: {licenseToActivate.LicenseToActivate}");
                // In this path LicenseToActivate is a license ID rather than encrypted data.
                // dmzLic is passed by ref to both fetches. The same DMZ timestamp is used for both
                // calls and for the later WebLicenseUses stamp.
                var licenseOnline = _httpClient.GetOnlineLicense(_productID, licenseToActivate.LicenseToActivate, string.Empty, ref dmzLic, timeFromDMZ);
                LicenseStatus result = getGetDMZLicenseResult(licenseOnline);

                result = getGetDMZLicenseResult(licenseOnline);
                // Any marker reply stops activation with its mapped status. For example,
                // "NoLicense" becomes DMZLicenseNotFound.
                if (result != LicenseStatus.Valid)
                {
                    activationResult.Status = result;
                    return activationResult;
                }

                var content = _cryptoHandler.Decrypt(licenseOnline, _productID);

                _logDebug.Invoke($"Torrelia.License | ActivateOnline - Decrypted data : " + content);

                // If nothing was stored locally, the remote copy must not yet hold machine hashes.
                // When Hash is non-null, the method returns DMZHashShouldBeNull before this
                // machine's hash is ever sent.
                var curLic = _lmsLicenseHandler.DeserializeLicenseData(content);
                //validate state of local storage
                if (userLicensePreActivateStatus.HasFlag(UserLicensePreActivateStatus.NotFoundInStorage) && curLic.Hash != null)
                {
                    activationResult.Status = LicenseStatus.DMZHashShouldBeNull;
                    return activationResult;
                }

                // CreateHash returns comma-separated hashes. Removing the commas sends one joined
                // string, the same form licenseOnlinePresenceCheck builds with string.Join("").
                var hash = _cryptoHandler.CreateHash().Replace(",", "");
                _logDebug.Invoke($"Torrelia.License | ActivateOnline - 2 DMZ before http call: 'api/License/Get/': product ID: {_productID}, license ID: {licenseToActivate.LicenseToActivate}, machine data hashes: {hash}");
                licenseOnline = _httpClient.GetOnlineLicense(_productID, licenseToActivate.LicenseToActivate, hash, ref dmzLic, timeFromDMZ);
                result = getGetDMZLicenseResult(licenseOnline);
                if (result != LicenseStatus.Valid)
                {
                    activationResult.Status = result;
                    return activationResult;
                }

                content = _cryptoHandler.Decrypt(licenseOnline, _productID);

                _logDebug.Invoke($"Torrelia.License | ActivateOnline - Decrypted data : " + content);

                curLic = _lmsLicenseHandler.DeserializeLicenseData(content);
                // The new WebLicenseUses is built from the shared DMZ timestamp.
                // licenseOnlinePresenceCheck later counts elapsed days from its LastPing and
                // LastActiveLicense.
                curLic.WebLicenseUses = new WebLicenseUses(timeFromDMZ);
                var dmzLicEnc = _cryptoHandler.Encrypt(_lmsLicenseHandler.Serialize(curLic), _productID);
                // Changes the caller's request. From here on LicenseToActivate holds the
                // re-encrypted payload, which activateLicense decrypts, verifies and stores as the
                // settings value.
                licenseToActivate.LicenseToActivate = dmzLicEnc;

                activateLicense(licenseToActivate, ref activationResult);
                return activationResult;
            }
            catch (Exception ex)
            {
                _logError.Invoke($"Torrelia.License | {ex}");
                activationResult.Status = LicenseStatus.InputError;
                return activationResult;
            }
        }

        /// <summary>
        /// Reads the stored license from the shareable store and decrypts it to get its ID and its
        /// network flag. A network-connected license first asks the remote service to reset it by
        /// license ID and machine hash. Only a Valid reply lets the local tables be cleared through
        /// the shareable path. Offline licenses are cleared locally with no network call.
        /// </summary>
        public LicenseStatus Reset()
        {
            string licenseID = string.Empty;
            bool connectedToTheNetwork = false;
            try
            {
                var check = _dbConnector.ReadShareable(Consts.LicenseSettings, Consts.UserMachineLicense)?.FirstOrDefault();
                if (check == null)
                {
                    // With no stored license, nothing is deleted and no remote call is made.
                    return LicenseStatus.LicenseNotFound;
                }

                var content = _cryptoHandler.Decrypt(check.Value.ToString(), _productID);
                var customerLicense = _serializeHandler.Deserialize<LMSResponse>(content);
                licenseID = customerLicense.LicenseId;
                connectedToTheNetwork = customerLicense.ConnectedToTheNetwork;
            }
            catch (Exception e)
            {
                _logError.Invoke("Torrelia.License | Reset exception  - " + e.Message);
                return LicenseStatus.ClientDatabaseError;
            }

            if (connectedToTheNetwork)
            {
                try
                {
                    var timeFromDMZ = TimeHandler.GetDateTime();
                    string hash = _cryptoHandler.CreateHash().Replace(",", "");
                    _logDebug.Invoke($"Torrelia.License | Reset - DMZ before http call: 'api/License/Reset/': product ID: {_productID}, license ID: {licenseID}, machine data hashes: {hash}");
                    var licenseOnline = _httpClient.ResetOnlineLicense(_productID, licenseID, hash);
                    // Reset replies use their own mapping, which adds NoHashes and
                    // AlreadyDeactivated. Any non-Valid result returns early and leaves the local
                    // store intact.
                    LicenseStatus result = getResetDMZLicenseResult(licenseOnline);

                    if (result != LicenseStatus.Valid)
                    {
                        return result;
                    }
                }
                catch (Exception e)
                {
                    _logError.Invoke("Torrelia.License | Reset exception  - " + e.Message);
                    return LicenseStatus.InputError;
                }
            }

            return deactivate(isShareable: true);
        }

        public LicenseStatus Deactivate()
        {
            // Deletes the property, time and settings tables through the non-shareable calls. No
            // deactivation key is produced, so Validate later reports LicenseNotFound or
            // LicenseStorageError rather than Deactivated.
            return deactivate(isShareable: false);
        }

        public LicenseDeactivation DeactivateWithKey()
        {
            // Keeps the stored license but embeds an encrypted deactivation key dated now. A null
            // row makes deactivateWithKey read the settings entry itself, and MinValue means use
            // UtcNow.
            return deactivateWithKey(null, DateTime.MinValue);
        }

        /// <summary>
        /// Adds LicenseStatuses flags with |= instead of assigning, so one result can carry several
        /// flags, such as Online, Expired and Valid. The checks run in this order: store file,
        /// settings entry, decrypt, deactivation key, signature, machine hashes, expiration, an
        /// optional remote check, then counters and permissions. Any exception adds InternalError.
        /// </summary>
        public LicenseStatusAndValidity Validate(ValidateLicenseRequest checkLicenseRequest)
        {
            var validationResult = new LicenseStatusAndValidity();
            LicensePropertyDB licenseSettingsInputData;
            string licenseDateString;
            LMSResponse licenseDataModel;
            try
            {
                _logDebug.Invoke($"Torrelia.License Validate | Checking if {_dbPath} exist...");

                if (!File.Exists(_dbPath))
                {
                    _logError.Invoke($"Torrelia.License Validate | File not found");
                    validationResult.Status |= LicenseStatuses.LicenseStorageError;
                    return validationResult;
                }

                licenseSettingsInputData = _dbConnector.ReadShareable(Consts.LicenseSettings, Consts.UserMachineLicense)?.FirstOrDefault();
                if (licenseSettingsInputData == null)
                {
                    _logError.Invoke("Torrelia.License Validate | UserMachineLicense key not found in LicenseSettings table");
                    validationResult.Status |= LicenseStatuses.LicenseNotFound;
                    return validationResult;
                }

                licenseDateString = _cryptoHandler.Decrypt(licenseSettingsInputData.Value.ToString(), _productID);
                licenseDataModel = _serializeHandler.Deserialize<LMSResponse>(licenseDateString);
                // Online or Offline is set as soon as the license decrypts and deserializes, so
                // later failure flags sit next to it.
                validationResult.Status |= licenseDataModel.ConnectedToTheNetwork ? LicenseStatuses.Online : LicenseStatuses.Offline;

                // A stored deactivation key ends validation here. The result reports Deactivated
                // with the key's date and the stored key, and the signature, machine and expiry
                // checks are skipped.
                if (!string.IsNullOrEmpty((string)licenseDataModel.DeactivationKey))
                    return getDeactivationData(validationResult, licenseDataModel);

                LicenseStatus licenseDataSignatureStatus;
                if (!verifyLicenseDataSignature(licenseDateString, null, out licenseDataSignatureStatus))
                {
                    _logError.Invoke("Torrelia.License Validate | Wrong signature");
                    validationResult.Status |= LicenseStatuses.WrongSignature;
                    return validationResult;
                }

                _logDebug.Invoke($"Torrelia.License Validate | Machine validity will be verified by configuration:  verify {licenseDataModel?.LicenseStrength + 1} out {licenseDataModel?.VerifiedAgainst?.Where(x => x)?.Count()}");

                // Machine hashes are checked only after the signature passes, so a tampered Hash
                // cannot get past the signature check.
                if (!_cryptoHandler.VerifyHash(licenseDataModel.Hash, licenseDataModel.LicenseStrength))
                {
                    _logError.Invoke("Torrelia.License Validate | Wrong machine data");
                    validationResult.Status |= LicenseStatuses.WrongMachineData;
                    return validationResult;
                }

                // getExpirationDate fills ExpirationDate and may add Expired. It returns false on
                // missing or unparsable time rows, and also on Expired when Express is requested.
                if (!getExpirationDate(checkLicenseRequest, ref validationResult))
                    return validationResult;

                // HasFlag with a combined value is true only when both Express and AppUserStorage
                // are set. In that case the local checks alone yield Valid, and counters and
                // permissions stay empty.
                if (checkLicenseRequest.ValidationType.HasFlag(LicenseValidationType.Express | LicenseValidationType.AppUserStorage))
                {
                    validationResult.Status |= LicenseStatuses.Valid;
                    return validationResult;
                }

                // The remote presence check runs only for network-connected licenses whose request
                // includes AppUserAndDmzStorages.
                if (validationResult.Status.HasFlag(LicenseStatuses.Online)
                    && checkLicenseRequest.ValidationType.HasFlag(LicenseValidationType.AppUserAndDmzStorages))
                {
                    var curLic = _lmsLicenseHandler.DeserializeLicenseData(licenseDateString);
                    // The stored JSON is deserialized again as UsageInformation, because the
                    // presence check needs WebLicenseUses and WebLicenseDetails. It may rewrite
                    // the settings entry.
                    var onlineValidationStatus = licenseOnlinePresenceCheck(curLic, TimeHandler.GetDateTime());

                    if (onlineValidationStatus != LicenseStatus.Valid)
                    {
                        // A remote Deactivated result is made local by embedding a deactivation
                        // key dated now. If that write fails, the result is LicenseStorageError.
                        if (onlineValidationStatus == LicenseStatus.Deactivated)
                        {
                            var licenseDeactivation = deactivateWithKey(licenseSettingsInputData, DateTime.MinValue);
                            if (licenseDeactivation.Status == LicenseStatus.Deactivated)
                            {
                                validationResult.Status |= LicenseStatuses.Deactivated;
                                validationResult.DeactivationKey = licenseDeactivation.EncryptedDeactivationKey;
                                return validationResult;
                            }
                            else
                            {
                                validationResult.Status |= LicenseStatuses.LicenseStorageError;
                                return validationResult;
                            }
                        }

                        // Remote-side failures all become DMZStorageError. DifferentLicenses
                        // passes through, and any other status, such as WrongSignature or
                        // InputError, becomes InternalError.
                        switch (onlineValidationStatus)
                        {
                            case LicenseStatus.DMZGeneralError:
                            case LicenseStatus.DMZLicenseNotFound:
                            case LicenseStatus.DMZWrongMachineData:
                            case LicenseStatus.DMZConnectionError: validationResult.Status |= LicenseStatuses.DMZStorageError; break;
                            default:
                                if (onlineValidationStatus == LicenseStatus.DifferentLicenses)
                                    validationResult.Status |= LicenseStatuses.DifferentLicenses;
                                else
                                    validationResult.Status |= LicenseStatuses.InternalError;
                                break;
                        }

                        return validationResult;
                    }

                    // After a successful remote check, Express stops here as Valid without reading
                    // counters or permissions.
                    if (checkLicenseRequest.ValidationType.HasFlag(LicenseValidationType.Express))
                    {
                        validationResult.Status |= LicenseStatuses.Valid;
                        return validationResult;
                    }
                }

                _logDebug.Invoke($"Torrelia.License Validate | Getting license properties...");

                foreach (var item in _dbConnector.ReadShareable(Consts.LicenseProperties, string.Empty))
                {
                    // Overdue reset intervals are written to the store before counters are
                    // reported. A counter whose period has passed therefore shows UsedCount 0 and
                    // a new LastResetDateTime.
                    if (needsResetPropertyUsage(item))
                    {
                        _logDebug.Invoke($"Torrelia.License Validate | Needs ResetProperty calling params: Key: {item.Key}, Value: {item.Value}, ResetsEvery: {item.ResetsEvery}, LastResetDateTime: {DateTime.UtcNow}.");
                        _dbConnector.UpdateShareable(Consts.LicenseProperties, new LicensePropertyDB { Key = item.Key, Usage = 0, Value = item.Value, ResetsEvery = item.ResetsEvery, LastResetDateTime = DateTime.UtcNow });
                        item.LastResetDateTime = DateTime.UtcNow;
                        item.Usage = 0;
                    }

                    // Numeric values are counters, and only those named in Counters are reported.
                    // The (int) unboxing cast needs the stored value to be a boxed Int32, or it
                    // throws into the InternalError catch.
                    if (TypeHelper.IsNumericType(item.Value))
                    {
                        if (Array.IndexOf(checkLicenseRequest.Counters, item.Key) > -1)
                        {
                            _logDebug.Invoke($"Torrelia.License Validate | Counter [{item.Key}] found:\r\n                                MaxCount: {(int)item.Value},\r\n                                UsedCount: {item.Usage},\r\n                                ResetsEvery: {item.ResetsEvery},\r\n                                LastResetDateTime: {item.LastResetDateTime}");

                            validationResult.Counters.Add(new LicenseCounterUsage
                            {
                                CounterName = item.Key,
                                MaxCount = (int)item.Value,
                                UsedCount = item.Usage,
                                ResetsEvery = item.ResetsEvery,
                                LastResetDateTime = item.LastResetDateTime,
                            });
                        }
                    }
                    else
                    {
                        // Non-numeric values are treated as booleans. A permission counts once
                        // when its name matches case-insensitively and its value is true. For
                        // example, stored Export=true with a request for "export" adds 1, while
                        // Export=false adds nothing.
                        foreach (var permission in checkLicenseRequest.Permissions)
                        {
                            if (item.Key.ToLower() == permission.ToLower())
                            {
                                if ((bool)item.Value == false)
                                    break;

                                _logDebug.Invoke($"Torrelia.License Validate | Permission [{item.Key}] found: {(bool)item.Value}");
                                validationResult.PermissionsCount += 1;
                                break;
                            }
                        }
                    }
                }

                // Valid is added last, so it can sit next to Expired when a non-Express request
                // ran with an expired license.
                validationResult.Status |= LicenseStatuses.Valid;
            }
            catch (Exception ex)
            {
                _logError.Invoke($"Torrelia.License Validate | {ex}");
                validationResult.Status |= LicenseStatuses.InternalError;
                return validationResult;
            }
            return validationResult;
        }

        /// <summary>
        /// Reads through the non-shareable store. A missing file or an empty times table reports
        /// Deactivated, and an unparsable or default expiry date reports Unverified. An expiry date
        /// before today's TimeHandler date deletes the license tables through Deactivate and
        /// returns that outcome.
        /// </summary>
        public LicenseExpiration ValidateExpirationTime()
        {
            var currentLicenseStatus = new LicenseExpiration();
            try
            {
                _logDebug.Invoke("Torrelia.License | Checking if " + _dbPath + " exist...");
                if (File.Exists(_dbPath))
                {
                    var licenseTimesProperties = _dbConnector.Read(Consts.LicenseTimes, string.Empty);
                    if (!licenseTimesProperties.Any())
                    {
                        _logError.Invoke("Torrelia.License | db exist but failed to retrive times from db");
                        currentLicenseStatus.Status = LicenseStatus.Deactivated;
                        return currentLicenseStatus;
                    }
                    _logDebug.Invoke("Torrelia.License | Getting license times properties...");
                    var licenseExpirationTime = licenseTimesProperties.FirstOrDefault(x => x.Key == Consts.ExpirationTime).Value;
                    _logDebug.Invoke($"Torrelia.License | Expiration Time = {licenseExpirationTime}");
                    if (TimeHandler.ConvertToDateTime(licenseExpirationTime, _logDebug, _logError, out DateTime expirationDate)
                        && expirationDate != default(DateTime))
                        currentLicenseStatus.ExpirationDate = expirationDate;
                    else
                    {
                        _logError.Invoke($"Torrelia.License | Failed to parse {licenseExpirationTime}");
                        currentLicenseStatus.Status = LicenseStatus.Unverified;
                        return currentLicenseStatus;
                    }

                    var dateNow = TimeHandler.GetDateTime().Date;
                    // The comparison uses dates only. An expiry on day D stays Activated
                    // throughout day D and deactivates from day D+1.
                    if (dateNow > currentLicenseStatus.ExpirationDate.Date)
                    {
                        currentLicenseStatus.Status = Deactivate();
                    }
                    else
                    {
                        currentLicenseStatus.Status = LicenseStatus.Activated;
                    }
                }
                else
                {
                    _logError.Invoke("Torrelia.License | File not found");
                    currentLicenseStatus.Status = LicenseStatus.Deactivated;
                }
            }
            catch (Exception ex)
            {
                _logError.Invoke($"Torrelia.License | {ex}");
                currentLicenseStatus.Status = LicenseStatus.InternalError;
            }

            return currentLicenseStatus;
        }

        /// <summary>
        /// Passes the encrypted request and this builder's product ID to the HTTP client and
        /// returns its response unchanged.
        /// </summary>
        public async Task<IResponse> SendRequest(string hashRequest)
        {
            return await _httpClient.SendRequest(hashRequest, _productID);
        }

        /// <summary>
        /// Returns null when the store file is missing. Each overdue counter is reset both in the
        /// store and in the returned objects, and a failed reset throws. All reads and writes use
        /// the non-shareable calls.
        /// </summary>
        public IEnumerable<LicensePropertyDB> GetProperties(string key)
        {
            if (!File.Exists(_dbPath))
                return null;

            var properties = _dbConnector.Read(Consts.LicenseProperties, key);
            foreach (var item in properties)
            {
                if (needsResetPropertyUsage(item))
                {
                    var result = resetProperty(item.Key, item);
                    if (result != UpdateKeyResult.Success)
                        throw new Exception($"Torrelia.License | Failed to reset property '{item.Key}': {result}");

                    // The store and in-memory copies read UtcNow separately, so their
                    // LastResetDateTime values can differ by a few ticks.
                    item.LastResetDateTime = DateTime.UtcNow;
                    item.Usage = 0; // otherwise they'll accumulate and counter remain exhausted
                }
            }

            return properties;
        }

        /// <summary>
        /// Applies any due reset first, so the usage is counted in a fresh period, then hands off
        /// to updateProperty. An unknown key throws here, where the shareable variant returns
        /// NotExists.
        /// </summary>
        public UpdateKeyResult UpdateProperty(string key, object input)
        {
            var property = _dbConnector.Read(Consts.LicenseProperties, key).FirstOrDefault();
            if (property != null)
            {
                if (needsResetPropertyUsage(property))
                {
                    var result = resetProperty(key, property);
                    if (result != UpdateKeyResult.Success)
                        throw new Exception($"Torrelia.License | Failed to reset property '{key}': {result}");
                    property.LastResetDateTime = DateTime.UtcNow;
                    property.Usage = 0;
                }
                _logDebug.Invoke($"Torrelia.License | Before UpdateProperty - Max Usage: {property.Value}, Current Usage: {property.Usage}");
                UpdateKeyResult result_2 = updateProperty(key, input, property);
                _logDebug.Invoke($"Torrelia.License | After UpdateProperty: {result_2}");
                return result_2;
            }
            throw new Exception($"Torrelia.License | Invalid key - {key} for table {Consts.LicenseProperties}");
        }


        /// <exception cref="LiteException">Throws when failed to read from db</exception>
        /// <exception cref="LiteException">Throws when failed to write to db</exception>
        public UpdateKeyResult UpdatePropertyShareable(string key, object input)
        {
            lock (locker)
            {
                // The read, the possible reset and the update all happen under the static lock.
                // Two threads therefore cannot read the same usage and overwrite each other's
                // increment.
                var property = _dbConnector.ReadShareable(Consts.LicenseProperties, key).FirstOrDefault();
                if (property != null)
                {
                    if (needsResetPropertyUsage(property))
                    {
                        var resetResult = resetProperty(key, property, isShareable: true);
                        if (resetResult != UpdateKeyResult.Success)
                            return UpdateKeyResult.FailedToUpdate;
                        property.LastResetDateTime = DateTime.UtcNow;
                        property.Usage = 0;
                    }

                    _logDebug.Invoke($"Torrelia.License (shareable) | Before UpdateProperty - Max Usage: {property.Value}, Current Usage: {property.Usage}");
                    UpdateKeyResult result = updateProperty(key, input, property, isShareable: true);
                    _logDebug.Invoke($"Torrelia.License (shareable) | After UpdateProperty: {result}");
                    return result;
                }
                else
                {
                    _logError.Invoke($"Torrelia.License (shareable) | Invalid key - {key} for table {Consts.LicenseProperties}");
                    return UpdateKeyResult.NotExists;
                }
            }
        }

        /// <summary>
        /// Writes input directly, with no limit check or reset handling. An int replaces Usage and
        /// a bool or string replaces Value. An unknown key throws.
        /// </summary>
        public UpdateKeyResult OverrideProperty(string key, object input)
        {
            var property = _dbConnector.Read(Consts.LicenseProperties, key).FirstOrDefault();
            if (property != null)
            {
                return overrideProperty(key, input, property);
            }
            throw new Exception($"Torrelia.License | Invalid key - {key} for table {Consts.LicenseProperties}");
        }

        /// <summary>
        /// Stores every public property of userInfo's runtime type as one row, keyed by the
        /// property name, with its current value, null included.
        /// </summary>
        public void SaveUserInfo(UserInfo userInfo)
        {
            var userInfoList = new List<LicensePropertyDB>();
            foreach (var prop in userInfo.GetType().GetProperties())
            {
                var val = prop.GetValue(userInfo, null);
                var propertyDb = new LicensePropertyDB
                {
                    Key = prop.Name,
                    Value = val
                };
                userInfoList.Add(propertyDb);
            }
            _dbConnector.CreateBulk(Consts.UserInfo, userInfoList);
        }

        /// <summary>
        /// Each field takes the first row whose lower-cased key contains the matching Consts name.
        /// A missing row leaves that field null. An empty table returns null.
        /// </summary>
        public UserInfo GetUserInfo()
        {
            var user = _dbConnector.Read(Consts.UserInfo, string.Empty);
            if (user.Any())
            {
                return new UserInfo()
                {
                    Id = user.FirstOrDefault(x => x.Key.ToLower().Contains(Consts.Id))?.Value.ToString(),
                    Company = user.FirstOrDefault(x => x.Key.ToLower().Contains(Consts.Company))?.Value.ToString(),
                    Email = user.FirstOrDefault(x => x.Key.ToLower().Contains(Consts.Email))?.Value.ToString(),
                    Name = user.FirstOrDefault(x => x.Key.ToLower().Contains(Consts.Name))?.Value.ToString(),
                    Phone = user.FirstOrDefault(x => x.Key.ToLower().Contains(Consts.Phone))?.Value.ToString()
                };
            }
            return null;
        }

        /// <summary>
        /// Throws when no license is stored. Otherwise it reports only the machine-hash check, with
        /// no signature or expiry checks.
        /// </summary>
        public bool IsLicenseBelongToCurrentMachine()
        {
            var check = _dbConnector.Read(Consts.LicenseSettings, Consts.UserMachineLicense)?.FirstOrDefault();
            if (check == null)
                throw new Exception("IsLicenseBelongToCurrentMachine - Not found UserMachineLicense key in LicenseSettings table");

            var content = _cryptoHandler.Decrypt(check.Value.ToString(), _productID);

            var customerLicense = _serializeHandler.Deserialize<LMSResponse>(content);
            _logDebug.Invoke($"Torrelia.License | IsLicenseBelongToCurrentMachine - License product Verified by configuration:  verify {customerLicense?.LicenseStrength + 1} out {customerLicense?.VerifiedAgainst?.Where(x => x)?.Count()}");

            return _cryptoHandler.VerifyHash(customerLicense.Hash, customerLicense.LicenseStrength);
        }

        /// <summary>
        /// Returns false to make Validate stop, having already added the reason flag to the ref
        /// result. A true return means Validate should continue, even if Expired was added.
        /// </summary>
        private bool getExpirationDate(ValidateLicenseRequest checkLicenseRequest, ref LicenseStatusAndValidity licStatusAndValidity)
        {
            _logDebug.Invoke("Torrelia.License Validate | Getting license times properties...");
            // Times are read through the shareable store, unlike ValidateExpirationTime, which
            // uses the non-shareable Read.
            var licenseTimes = _dbConnector.ReadShareable(Consts.LicenseTimes, string.Empty);
            if (!licenseTimes.Any())
            {
                _logError.Invoke("Torrelia.License Validate | Times data not found");
                licStatusAndValidity.Status |= LicenseStatuses.LicenseStorageError;
                return false;
            }

            var expirationTimeValue = licenseTimes.FirstOrDefault(x => x.Key == Consts.ExpirationTime).Value;
            _logDebug.Invoke($"Torrelia.License Validate | Expiration Time = {expirationTimeValue}");

            if (TimeHandler.ConvertToDateTime(expirationTimeValue, _logDebug, _logError, out var expirationDate)
                && expirationDate != default)
                licStatusAndValidity.ExpirationDate = expirationDate;
            else
            {
                _logError.Invoke($"Torrelia.License Validate | Failed to parse expiration date: {expirationTimeValue}");
                licStatusAndValidity.Status |= LicenseStatuses.LicenseStorageError;
                return false;
            }

            var dateNowUtcFromUserMachine = TimeHandler.GetDateTime();

            // Expired is added, but a non-Express request still returns true, so Validate
            // continues and can end with Expired plus Valid.
            if (dateNowUtcFromUserMachine.Date > licStatusAndValidity.ExpirationDate.Date)
            {
                licStatusAndValidity.Status |= LicenseStatuses.Expired;
                if (checkLicenseRequest.ValidationType.HasFlag(LicenseValidationType.Express))
                {
                    //remark result of express validation because expiration might change according to online check.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The deactivation key is itself encrypted JSON. It is decrypted only to read its date,
        /// and the stored encrypted key is copied into the result unchanged.
        /// </summary>
        private LicenseStatusAndValidity getDeactivationData(LicenseStatusAndValidity licStatusAndValidity, LMSResponse licDataModel)
        {
            var decryptedData = _cryptoHandler.Decrypt((string)licDataModel.DeactivationKey, _productID);
            var deactivationData = _serializeHandler.Deserialize<DeactivationKeyInfo>(decryptedData);
            _logDebug.Invoke("Torrelia.License Validate | Deactivation key found");
            _logDebug.Invoke($"Torrelia.License Validate | Deactivation date = {deactivationData.DeactivationDate.ToShortDateString()}");
            licStatusAndValidity.DeactivationDate = deactivationData.DeactivationDate;
            licStatusAndValidity.DeactivationKey = (string)licDataModel.DeactivationKey;
            licStatusAndValidity.Status |= LicenseStatuses.Deactivated;
            return licStatusAndValidity;
        }

        /// <summary>
        /// Deletes properties, then times, then settings. If a delete fails partway, InternalError
        /// is returned and the tables already deleted stay gone.
        /// </summary>
        private LicenseStatus deactivate(bool isShareable)
        {
            try
            {
                if (isShareable)
                {
                    _dbConnector.DeleteShareable(Consts.LicenseProperties);
                    _dbConnector.DeleteShareable(Consts.LicenseTimes);
                    _dbConnector.DeleteShareable(Consts.LicenseSettings);
                }
                else
                {
                    _dbConnector.Delete(Consts.LicenseProperties);
                    _dbConnector.Delete(Consts.LicenseTimes);
                    _dbConnector.Delete(Consts.LicenseSettings);
                }
                return LicenseStatus.Deactivated;
            }
            catch (Exception ex)
            {
                _logError.Invoke($"Torrelia.License | Failed to Deactivate - {ex.Message} " );
                return LicenseStatus.InternalError;
            }
        }

        /// <summary>
        /// Serializes DeactivationKeyInfo (customer ID, license ID, date) and encrypts it with the
        /// product ID. The key is embedded in the stored license, which is serialized, encrypted
        /// and written back to the shareable settings row. An existing key is returned unchanged
        /// with CustomerLicenseAlreadyDeactivated, so repeated calls never move the date.
        /// </summary>
        private LicenseDeactivation deactivateWithKey(LicensePropertyDB licenseSettingsInputData, DateTime deactivationDate)
        {
            var licenseDeactivation = new LicenseDeactivation { Status = LicenseStatus.Unverified, EncryptedDeactivationKey = string.Empty };
            try
            {
                // Validate passes the row it already read. DeactivateWithKey passes null, so the
                // row is read here.
                licenseSettingsInputData = licenseSettingsInputData ?? _dbConnector.ReadShareable(Consts.LicenseSettings, Consts.UserMachineLicense)?.FirstOrDefault();
                if (licenseSettingsInputData == null)
                    licenseDeactivation.Status = LicenseStatus.LicenseNotFound;
                else
                {
                    var decryptedData = _cryptoHandler.Decrypt(licenseSettingsInputData.Value.ToString(), _productID);
                    var customerLicense = _serializeHandler.Deserialize<LMSResponse>(decryptedData);

                    if (!string.IsNullOrEmpty((string)customerLicense.DeactivationKey))
                    {
                        _logError.Invoke("Torrelia.License | DeactivateUnintrusive  - License is already deactivated");
                        licenseDeactivation.EncryptedDeactivationKey = (string)customerLicense.DeactivationKey;
                        licenseDeactivation.Status = LicenseStatus.CustomerLicenseAlreadyDeactivated;
                        return licenseDeactivation;
                    }

                    var deactivationKeyInfo = new DeactivationKeyInfo
                    {
                        CustomerID = customerLicense.CustumerId,
                        LicenseID = customerLicense.LicenseId,
                        DeactivationDate = deactivationDate > DateTime.MinValue ? deactivationDate : DateTime.UtcNow
                    };

                    var encryptedDeactivationKeyInfo = _serializeHandler.Serialize(deactivationKeyInfo);

                    var deactivationKeyInfoWithKey = _cryptoHandler.Encrypt(encryptedDeactivationKeyInfo, _productID);
                    customerLicense.DeactivationKey = deactivationKeyInfoWithKey;
                    // IsTrial is cleared whenever a key is issued, and the change is saved in the
                    // same write.
                    customerLicense.IsTrial = false;

                    decryptedData = _serializeHandler.Serialize(customerLicense);
                    var encryptedData = _cryptoHandler.Encrypt(decryptedData, _productID);

                    _dbConnector.UpdateShareable(Consts.LicenseSettings, new LicensePropertyDB { Key = Consts.UserMachineLicense, Value = encryptedData });
                    licenseDeactivation.Status = LicenseStatus.Deactivated;
                    licenseDeactivation.EncryptedDeactivationKey = deactivationKeyInfoWithKey;
                }
                return licenseDeactivation;
            }
            catch (Exception e)
            {
                _logError.Invoke("Torrelia.License | Deactivation exception  - " + e.Message);
                licenseDeactivation.Status = LicenseStatus.ClientDatabaseError;
                return licenseDeactivation;
            }
        }

        /// <summary>
        /// When the stored license is network-connected, its license ID is compared with the raw
        /// LicenseToActivate, which ActivateOnline supplies as an ID. Otherwise LicenseToActivate
        /// is decrypted to read its ID. A stored license without a deactivation key is
        /// AlreadyActive whatever license is being activated.
        /// </summary>
        private UserLicensePreActivateStatus isCustomerLicenseIsActiveOrWasActiveBefore(ActivateLicenseRequest licenseToActivate)
        {
            var read = _dbConnector.ReadShareable(Consts.LicenseSettings, Consts.UserMachineLicense);
            var check = read?.FirstOrDefault();
            if (check != null)
            {
                var content = _cryptoHandler.Decrypt(check.Value.ToString(), _productID);

                var customerLicense = _serializeHandler.Deserialize<LMSResponse>(content);

                string licenseId;
                if (customerLicense.ConnectedToTheNetwork)
                    licenseId = licenseToActivate.LicenseToActivate;
                else
                {
                    var userLicenseStr = _cryptoHandler.Decrypt(licenseToActivate.LicenseToActivate, _productID);
                    var userLicense = _lmsLicenseHandler.DeserializeLicenseData(userLicenseStr);

                    licenseId = userLicense.LicenseId;
                }

                if (!string.IsNullOrEmpty((string)customerLicense.DeactivationKey))
                {
                    if (customerLicense.LicenseId == licenseId)
                    {
                        _logError.Invoke("Torrelia.License | isCustomerLicenseActive - current license was active before");
                        return UserLicensePreActivateStatus.WasActiveBefore;
                    }

                    return UserLicensePreActivateStatus.Valid;
                }

                else
                {
                    _logError.Invoke("Torrelia.License | isCustomerLicenseActive - current license is active");
                    return UserLicensePreActivateStatus.AlreadyActive;
                }

            }
            else
            {
                return UserLicensePreActivateStatus.NotFoundInStorage;
            }
        }

        /// <summary>
        /// Checks in this order: signature, then machine hash, then deactivation key, then expiry.
        /// The hash check is skipped when Hash is null. Expiry compares the full UTC time, not only
        /// the date. Any exception, including bad Base64, becomes InputError.
        /// </summary>
        private LicenseStatus validateVerifyLmsLicenseData(UsageInformation licenseData)
        {
            try
            {
                LicenseStatus status;
                if (!verifyLicenseDataSignature(string.Empty, licenseData, out status))
                    return status;

                if (licenseData.Hash != null && !_cryptoHandler.VerifyHash(licenseData.Hash, licenseData.LicenseStrength))
                    return LicenseStatus.WrongMachineData;

                if (!string.IsNullOrEmpty(licenseData.DeactivationKey))
                    return LicenseStatus.Deactivated;

                if (licenseData.ExpirationTime < DateTime.UtcNow)
                    return LicenseStatus.Expired;

                return LicenseStatus.Valid;
            }
            catch (Exception ex)
            {
                _logError.Invoke($"Torrelia.License | {ex}");
                return LicenseStatus.InputError;
            }

        }

        /// <summary>
        /// Uses only one input. A non-empty string is deserialized, otherwise the given object is
        /// used. The Base64 signature is checked against LMSResponsePayload as serialized by the
        /// license handler, using the embedded certificate.
        /// </summary>
        private bool verifyLicenseDataSignature(string appUserLicenseDataString, UsageInformation lmsLicenseData, out LicenseStatus licenseStatus)
        {
            bool isAppUserStorageResponse = !string.IsNullOrEmpty(appUserLicenseDataString);

            UsageInformation licenseData = null;

            licenseStatus = LicenseStatus.Valid;

            if (isAppUserStorageResponse)
                licenseData = _lmsLicenseHandler.DeserializeLicenseData(appUserLicenseDataString);
            else
                licenseData = lmsLicenseData;

            // test serialize + signature
            if (string.IsNullOrEmpty(licenseData.Signature))
            {
                licenseStatus = LicenseStatus.NoSignature;
                return false;
            }

            // remove string array from the signature request since DMZ will not recieve with it
            // keep the original Hash in an array copy, and set string[] Hash to null
            // return both after sign verification for further validations
            string[] OriginalMachineHash = null;
            // For network-connected licenses the signed payload has no Hash. Hash is nulled while
            // the signature is checked, and the finally block restores it as a new array with the
            // same values.
            if (licenseData.ConnectedToTheNetwork && licenseData.Hash != null)
            {
                OriginalMachineHash = new string[licenseData.Hash.Length];//backup the array
                Array.Copy(licenseData.Hash, OriginalMachineHash, OriginalMachineHash.Length);
                Array.Clear(licenseData.Hash, 0, licenseData.Hash.Length);
                licenseData.Hash = null;
            }

            try
            {
                var usageInfoSer = _lmsLicenseHandler.Serialize(new LMSResponsePayload(licenseData));

                // A malformed Base64 signature makes Convert.FromBase64String throw
                // FormatException. The finally block still restores Hash before the exception
                // reaches the caller's catch.
                bool signatureOk = _cryptoHandler.VerifySignedData(usageInfoSer, Convert.FromBase64String(licenseData.Signature), _cert);

                if (!signatureOk)
                {
                    licenseStatus = LicenseStatus.WrongSignature;
                    return false;
                }
            }
            finally
            {
                //return machine-hash for future validations
                if (OriginalMachineHash != null)
                {
                    licenseData.Hash = new string[OriginalMachineHash.Length];
                    Array.Copy(OriginalMachineHash, licenseData.Hash, licenseData.Hash.Length);
                }
            }

            return true;
        }

        /// <summary>
        /// Compares the remote copy with the local one. curLic.File is taken from the remote copy,
        /// and licenseOnlinePresenceCheck's finally block then stores that change.
        /// </summary>
        private LicenseStatus checkOnlineLicenseData(UsageInformation curLic, UsageInformation dmzLic)
        {
            //keep the file name to prevent double storage
            curLic.File = dmzLic.File;

            LicenseStatus licStatus;
            if (!verifyLicenseDataSignature(string.Empty, dmzLic, out licStatus))
                return licStatus;

            if (dmzLic.Hash != null && !_cryptoHandler.VerifyHash(dmzLic.Hash, dmzLic.LicenseStrength))
                return LicenseStatus.WrongMachineData;

            // verify deactivation-key exists and wasn't revoked
            if (!string.IsNullOrWhiteSpace(dmzLic.DeactivationKey) && !dmzLic.IsDeactivated)
            {
                string deactivationKeyInfo = _cryptoHandler.Decrypt(dmzLic.DeactivationKey, _productID);
                var deactivationDetails = _lmsLicenseHandler.DeserializeDeactivationKey(deactivationKeyInfo);
                if (deactivationDetails.CustomerID == curLic.CustumerId &&
                    deactivationDetails.LicenseID == curLic.LicenseId &&
                    deactivationDetails.DeactivationDate > curLic.CreationTime &&
                    deactivationDetails.DeactivationDate < curLic.ExpirationTime)
                    return LicenseStatus.Deactivated;
            }

            // verify expiration date
            if ((int)Math.Abs((dmzLic.ExpirationTime.Date - curLic.ExpirationTime.Date).TotalDays) > 2)
                return LicenseStatus.DifferentLicenses;

            return LicenseStatus.Valid;
        }

        /// <summary>
        /// Decides from WebLicenseUses and WebLicenseDetails whether enough days have passed to
        /// contact the remote service. If not, it returns Valid with no write. For example, a
        /// LastPing 5 days ago with a 7-day allowance skips the call.
        /// </summary>
        private LicenseStatus licenseOnlinePresenceCheck(UsageInformation customerLicense, DateTime timeNow)
        {
            double days;
            int allowedDays;
            //estimated usage for online ping. this reset the "days since" counter
            //so for first time we dont want to take full days between last active license
            //which is the first activation
            if ((customerLicense.WebLicenseUses.LastPing - customerLicense.WebLicenseUses.LastActiveLicense).TotalDays == 0.0)
            {
                days = (timeNow - customerLicense.WebLicenseUses.LastActiveLicense).TotalDays; //lastActiveLicense from DMZ
                allowedDays = customerLicense.WebLicenseDetails.DaysToCheckActiveLicense;
            }
            else
            {
                days = (timeNow - customerLicense.WebLicenseUses.LastPing).TotalDays; //lastActiveLicense from DMZ
                allowedDays = customerLicense.WebLicenseDetails.DaysToCheckNonActiveLicense;
            }
            _logDebug.Invoke($"Online check (details) - Days to check active license: {customerLicense.WebLicenseDetails.DaysToCheckActiveLicense}. Days to check non active license: {customerLicense.WebLicenseDetails.DaysToCheckNonActiveLicense}. Max failed attempts to connected to the network: {customerLicense.WebLicenseDetails.MaxFailedAttempts}");
            _logDebug.Invoke($"Online check (uses) - DateTime now is: {timeNow}. Last ping date: {customerLicense.WebLicenseUses.LastPing}. Days passed from last check: {days}. Days between checks: {allowedDays}");
            if (days >= allowedDays)
            {
                try
                {
                    // customerLicense is passed by ref, so the client can replace it. The finally
                    // block stores whatever object the reference holds at that point.
                    var licenseOnline = _httpClient.GetOnlineLicense(_productID, customerLicense.LicenseId, string.Join("", customerLicense.Hash), ref customerLicense, timeNow);

                    LicenseStatus result = getGetDMZLicenseResult(licenseOnline);
                    if (result == LicenseStatus.Valid)
                    {
                        // A successful contact clears NumberOfAttempts before the remote copy is
                        // compared.
                        customerLicense.WebLicenseUses.NumberOfAttempts = 0;

                        var content = _cryptoHandler.Decrypt(licenseOnline, _productID);
                        var dmzLic = _lmsLicenseHandler.DeserializeLicenseData(content);
                        result = checkOnlineLicenseData(customerLicense, dmzLic);

                        if (result != LicenseStatus.Valid)
                            return result;
                    }

                    else
                    {
                        _logError.Invoke($"Torrelia.License | Get online license negative result: {result}, URL: {_httpClient.LmsDMZUrl}");

                        if (result == LicenseStatus.DMZConnectionError)
                        {
                            // Connection failures are tolerated up to allowedDays ×
                            // MaxFailedAttempts. With 7 days and 3 attempts the limit is 21. Eight
                            // days with 3 attempts gives 24, which returns Deactivated, and 2
                            // attempts gives 16, which returns Valid.
                            var maxFailedAttempt = allowedDays * customerLicense.WebLicenseDetails.MaxFailedAttempts;
                            var daysWithoutActivity = days * customerLicense.WebLicenseUses.NumberOfAttempts;
                            _logDebug.Invoke($"Days without online check: {daysWithoutActivity}. Maximum days without online check: {maxFailedAttempt}");
                            if (daysWithoutActivity >= maxFailedAttempt) //deactivate if # is reached
                                return LicenseStatus.Deactivated;
                            else
                                return LicenseStatus.Valid;
                        }

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    _logError.Invoke("Torrelia.License | licenseOnlinePresenceCheck: Unexpected error: " + ex.Message);
                    return LicenseStatus.InternalError;
                }
                finally
                {
                    // Runs on every path that passes the day check, including failures and
                    // exceptions. The license, with its updated uses, is re-encrypted and written
                    // back to the shareable settings row.
                    var customerUseJson = _cryptoHandler.Encrypt(_lmsLicenseHandler.Serialize(customerLicense), _productID);
                    _dbConnector.UpdateShareable(Consts.LicenseSettings, new LicensePropertyDB { Key = Consts.UserMachineLicense, Value = customerUseJson });
                }
            }

            return LicenseStatus.Valid;
        }


        /// <summary>
        /// Verifies the decrypted license and fills ExpirationDate, counters and permissions into
        /// result. It then writes properties, times and finally the settings entry through the
        /// shareable store. All rows share one UtcNow as LastResetDateTime. An exception becomes
        /// InputError, possibly after some tables were already written.
        /// </summary>
        private void activateLicense(ActivateLicenseRequest licenseToActivate, ref LicenseActivationResult result)
        {
            try
            {
                var content = _cryptoHandler.Decrypt(licenseToActivate.LicenseToActivate, _productID);
                _logDebug.Invoke("Torrelia.License | Activate - Decrypted data : " + content);

                var curLic = _lmsLicenseHandler.DeserializeLicenseData(content);
                _logDebug.Invoke($"Torrelia.License | Activate - License product Verified by configuration: verify {curLic?.LicenseStrength + 1} out {curLic?.VerifiedAgainst?.Where(x => x)?.Count()}");

                var validationStatus = validateVerifyLmsLicenseData(curLic);
                if (validationStatus != LicenseStatus.Valid)
                {
                    result.Status = validationStatus;
                    return;
                }

                // The same decrypted JSON is read a second time as LMSResponse for its property
                // map and expiry.
                var customerLicense = _serializeHandler.Deserialize<LMSResponse>(content);
                result.ExpirationDate = customerLicense.ExpirationTime.Date;
                var times = DateTime.UtcNow;

                foreach (var prop in customerLicense.LicenseProperty)
                {
                    // Values that parse as int are counters starting at usage 0. Anything else is
                    // a permission that counts only when it parses as true, compared
                    // case-insensitively with the requested names.
                    if (int.TryParse(prop.Value.Value, out int digitValue))
                    {
                        if (Array.IndexOf(licenseToActivate.Counters, prop.Key) > -1)
                        {
                            result.Counters.Add(new LicenseCounterUsage
                            {
                                CounterName = prop.Key,
                                MaxCount = digitValue,
                                UsedCount = 0,
                                ResetsEvery = prop.Value.ResetsEvery,
                                LastResetDateTime = times,
                            });
                        }
                    }
                    else
                    {
                        foreach (var permission in licenseToActivate.Permissions)
                        {
                            if (prop.Key.ToLower() == permission.ToLower())
                            {
                                if (!bool.TryParse(prop.Value.Value, out bool permVal))
                                    break;

                                if (permVal == false)
                                    break;

                                result.PermissionsCount += 1;
                                break;
                            }
                        }
                    }
                }

                // Writing the settings entry last means the license counts as activated only once
                // its properties and times are in place.
                _dbConnector.CreateBulkShareable(Consts.LicenseProperties, LicenseParser.ParseToDatabase2(customerLicense.LicenseProperty, times));
                _dbConnector.CreateBulkShareable(Consts.LicenseTimes, new List<LicensePropertyDB>
                    {
                        new LicensePropertyDB{Key = Consts.CreationTime,Value = customerLicense.CreationTime.Date, Usage = 0, LastResetDateTime = times},
                        new LicensePropertyDB{Key = Consts.ExpirationTime,Value = customerLicense.ExpirationTime.Date, Usage = 0, LastResetDateTime = times}
                    });

                //and at last, set the license is activated
                _dbConnector.CreateShareable(Consts.LicenseSettings, new LicensePropertyDB { Key = Consts.UserMachineLicense, Value = licenseToActivate.LicenseToActivate, Usage = 0, LastResetDateTime = times });
                result.Status = LicenseStatus.Activated;
            }
            catch (Exception ex)
            {
                _logError.Invoke($"Torrelia.License | {ex}");
                result.Status = LicenseStatus.InputError;
            }
        }


        /// <summary>
        /// A null ResetsEvery means the property never resets. A TimeSpan.MaxValue from String2Time
        /// also means never, which also avoids an overflow when the interval is added to the last
        /// reset time. Otherwise a reset is due when now ≥ LastResetDateTime + interval, so a 1-day
        /// interval last reset at 09:00 is due from 09:00 the next day.
        /// </summary>
        private bool needsResetPropertyUsage(LicensePropertyDB property)
        {
            _logDebug.Invoke("Torrelia.License | Searching for property: " + property.Key + ", resets every: " + property.ResetsEvery + ".");

            if (property.ResetsEvery == null)
                return false;

            TimeSpan resetsEvery = _lmsLicenseHandler.String2Time(property.ResetsEvery);
            if (resetsEvery != TimeSpan.MaxValue)
            {
                var now = DateTime.UtcNow;
                var reset = property.LastResetDateTime + resetsEvery;

                if (now >= reset)
                {
                    _logDebug.Invoke($"Torrelia.License | Reset date overdue. Needs reset for property [{property.Key}] - Resets every: {property.ResetsEvery} (TimeSpan: {resetsEvery}), Last reset date: {property.LastResetDateTime},  Now: {now}, New reset date: {reset}.");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Acts on input's runtime type. For an Int32, when Value &gt; 0 it adds input to Usage if
        /// the sum stays within Value: Value 10, Usage 8 and input 2 gives Success, while input 3
        /// gives NotAllowed. A Value of 0 or less gives NotAllowedUnlimitedKey. A bool or string
        /// replaces Value, and any other type is InvalidInput. Exceptions are logged and rethrown.
        /// </summary>
        private UpdateKeyResult updateProperty(string key, object input, LicensePropertyDB property, bool isShareable = false)
        {
            try
            {
                UpdateKeyResult result;
                switch (Type.GetTypeCode(input.GetType()))
                {
                    case TypeCode.Int32:
                        if (int.Parse(property.Value.ToString()) > 0)
                        {
                            var currentCount = int.Parse(property.Usage.ToString());
                            currentCount += int.Parse(input.ToString());

                            if (currentCount <= int.Parse(property.Value.ToString()))
                            {
                                if (isShareable)
                                    _dbConnector.UpdateShareable(Consts.LicenseProperties, new LicensePropertyDB
                                    {
                                        Key = key,
                                        Usage = currentCount,
                                        Value = property.Value,
                                        ResetsEvery = property.ResetsEvery,
                                        LastResetDateTime = property.LastResetDateTime,
                                    });
                                else
                                    _dbConnector.Update(Consts.LicenseProperties, new LicensePropertyDB
                                    {
                                        Key = key,
                                        Usage = currentCount,
                                        Value = property.Value,
                                        ResetsEvery = property.ResetsEvery,
                                        LastResetDateTime = property.LastResetDateTime,
                                    });

                                result = UpdateKeyResult.Success;
                            }
                            else
                            {
                                result = UpdateKeyResult.NotAllowed;
                            }
                        }
                        else
                        {
                            result = UpdateKeyResult.NotAllowedUnlimitedKey;
                        }
                        break;

                    case TypeCode.Boolean:
                    case TypeCode.String:
                        // Rows written for a bool or string carry only Key, Usage and Value, with
                        // no ResetsEvery or LastResetDateTime.
                        if (isShareable)
                            _dbConnector.UpdateShareable(Consts.LicenseProperties, new LicensePropertyDB
                            {
                                Key = key,
                                Usage = property.Usage,
                                Value = input,
                            });
                        else
                            _dbConnector.Update(Consts.LicenseProperties, new LicensePropertyDB
                            {
                                Key = key,
                                Usage = property.Usage,
                                Value = input,
                            });
                        result = UpdateKeyResult.Success;
                        break;

                    default:
                        result = UpdateKeyResult.InvalidInput;
                        break;
                }
                return result;
            }
            catch (Exception ex)
            {
                _logError.Invoke($"Torrelia.License | {ex}");
                throw;
            }
        }

        /// <summary>
        /// For int input the row is read again and input is written as Usage with no bound check,
        /// keeping the stored Value. Bool and string inputs replace Value. Exceptions are logged
        /// and rethrown.
        /// </summary>
        private UpdateKeyResult overrideProperty(string key, object input, LicensePropertyDB property)
        {
            try
            {
                UpdateKeyResult result;
                var typeCode = Type.GetTypeCode(input.GetType());
                switch (typeCode)
                {
                    case TypeCode.Int32:
                        var currentProp = _dbConnector.Read(Consts.LicenseProperties, property.Key).FirstOrDefault();
                        _dbConnector.Update(Consts.LicenseProperties, new LicensePropertyDB
                        {
                            Key = currentProp.Key,
                            Usage = (int)input,
                            Value = currentProp.Value,
                            ResetsEvery = property.ResetsEvery,
                            LastResetDateTime = property.LastResetDateTime,
                        });
                        result = UpdateKeyResult.Success;
                        break;

                    case TypeCode.Boolean:
                    case TypeCode.String:
                        _dbConnector.Update(Consts.LicenseProperties, new LicensePropertyDB
                        {
                            Key = key,
                            Usage = property.Usage,
                            Value = input,
                        });
                        result = UpdateKeyResult.Success;
                        break;

                    default:
                        result = UpdateKeyResult.InvalidInput;
                        break;
                }
                return result;
            }
            catch (Exception ex)
            {
                _logError.Invoke($"Torrelia.License | {ex}");
                throw;
            }
        }

        /// <summary>
        /// Reads the row again from the matching store, then writes Usage 0 and LastResetDateTime
        /// now, keeping Value and ResetsEvery. It returns Success or rethrows, so callers checking
        /// for a non-Success result only ever see exceptions.
        /// </summary>
        private UpdateKeyResult resetProperty(string key, LicensePropertyDB property, bool isShareable = false)
        {
            try
            {
                var currentProp = isShareable
                    ? _dbConnector.ReadShareable(Consts.LicenseProperties, property.Key).FirstOrDefault()
                    : _dbConnector.Read(Consts.LicenseProperties, property.Key).FirstOrDefault();

                _logDebug.Invoke($"Torrelia.License | ResetProperty calling params: Key: {currentProp.Key}, Value: {currentProp.Value}, ResetsEvery: {currentProp.ResetsEvery}, LastResetDateTime: {DateTime.UtcNow}.");

                if (isShareable)
                    _dbConnector.UpdateShareable(Consts.LicenseProperties, new LicensePropertyDB
                    {
                        Key = currentProp.Key,
                        Usage = 0,
                        Value = currentProp.Value,
                        ResetsEvery = currentProp.ResetsEvery,
                        LastResetDateTime = DateTime.UtcNow,
                    });
                else
                    _dbConnector.Update(Consts.LicenseProperties, new LicensePropertyDB
                    {
                        Key = currentProp.Key,
                        Usage = 0,
                        Value = currentProp.Value,
                        ResetsEvery = currentProp.ResetsEvery,
                        LastResetDateTime = DateTime.UtcNow,
                    });
                return UpdateKeyResult.Success;
            }
            catch (Exception ex)
            {
                _logError.Invoke($"Torrelia.License | ResetProperty exception - {ex}");
                throw;
            }
        }

        /// <summary>
        /// The client returns either an encrypted license or one of these marker strings. Null or
        /// empty gives InternalError. Any unrecognised string counts as Valid, meaning a payload
        /// that callers go on to decrypt.
        /// </summary>
        private LicenseStatus getGetDMZLicenseResult(string licenseOnline)
        {
            if (String.IsNullOrEmpty(licenseOnline))
            {
                _logError.Invoke("Torrelia.License | ActivateOnline - Online license string is empty");
                return LicenseStatus.InternalError;
            }

            if (licenseOnline == "NoLicense")
            {
                return LicenseStatus.DMZLicenseNotFound;
            }
            else if (licenseOnline == "WrongMachineData")
            {
                return LicenseStatus.DMZWrongMachineData;
            }
            else if (licenseOnline == "DMZGeneralError")
            {
                return LicenseStatus.DMZGeneralError;
            }
            else if (licenseOnline == "DMZConnectionError")
            {
                return LicenseStatus.DMZConnectionError;
            }


            return LicenseStatus.Valid;
        }

        /// <summary>
        /// Same contract as getGetDMZLicenseResult, for reset replies, with the extra NoHashes and
        /// AlreadyDeactivated markers. Any other non-empty reply counts as a successful reset.
        /// </summary>
        private LicenseStatus getResetDMZLicenseResult(string licenseOnline)
        {
            if (String.IsNullOrEmpty(licenseOnline))
            {
                _logError.Invoke("Torrelia.License | ActivateOnline - Online license string is empty");
                return LicenseStatus.InternalError;
            }

            if (licenseOnline == "NoLicense")
            {
                return LicenseStatus.DMZLicenseNotFound;
            }
            else if (licenseOnline == "NoHashes")
            {
                return LicenseStatus.DMZNoHashes;
            }
            else if (licenseOnline == "AlreadyDeactivated")
            {
                return LicenseStatus.DMZLicenseAlreadyDeactivated;
            }
            else if (licenseOnline == "WrongMachineData")
            {
                return LicenseStatus.DMZWrongMachineData;
            }
            else if (licenseOnline == "DMZGeneralError")
            {
                return LicenseStatus.DMZGeneralError;
            }
            else if (licenseOnline == "DMZConnectionError")
            {
                return LicenseStatus.DMZConnectionError;
            }

            return LicenseStatus.Valid;
        }
    }
}
