/*
 * Drives the licence Manager end to end against the local licence server URL, with a
 * LiteDbConnector opened on the same lms.db file so a test can write or read the rows Manager
 * works on. xUnit builds a new instance for every test, so each test gets its own temporary folder
 * and stored licences never carry over. StoreLicense writes the three collections an activation
 * fills; tests then call Manager's checks, counters, deactivation and reset and assert the status
 * each one returns. Requests are read back by decrypting them with the product ID, the same key
 * Manager uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torrelia.License;
using Torrelia.License.DAL;
using Torrelia.License.Enums;
using Torrelia.License.Handlers;
using Torrelia.License.Models;
using Torrelia.License.Models.License;
using Torrelia.License.Models.LMS_DMZ;
using Xunit;

namespace RealEstatePOS.Tests.License
{
    /// <summary>
    /// The licence through Manager, against the licence server stand-in. No licence can pass the
    /// signature check, so where a job needs a licence the test stores the rows that an activation
    /// would have stored.
    /// </summary>
    public class ManagerTests
    {
        /// <summary>
        /// Serves as Manager's product, as the connector's product and as the encryption key for
        /// stored licences and requests, so all three must agree.
        /// </summary>
        private const string ProductID = "RealEstatePOS-test";
        /// <summary>
        /// Manager accepts this ID; changing only its last digit makes Init report Unverified, as a
        /// later test shows.
        /// </summary>
        private static readonly UserInfo User = new UserInfo { Id = "123456782", Company = "Acme", Name = "Dana", Email = "dana@example.com", Phone = "050" };
        private readonly string _folder = LocalServers.TempFolder();
        private readonly Manager _manager;
        private readonly LiteDbConnector _db;
        /// <summary>
        /// The callbacks do nothing; this instance only builds and reads the same encrypted content
        /// Manager uses, keyed by ProductID.
        /// </summary>
        private readonly CryptoHandler _crypto = new CryptoHandler(s => { }, s => { });

        public ManagerTests()
        {
            // The two callbacks are ignored here; the last argument roots Manager's storage in the
            // test folder.
            _manager = new Manager(ProductID, s => { }, s => { }, LocalServers.LicenseServerUrl, _folder);
            // Opened on lms.db inside the same folder Manager was given, so rows written here are
            // the rows Manager reads.
            _db = new LiteDbConnector(ProductID, Path.Combine(_folder, "lms.db"), null, false);
        }

        /// <summary>
        /// Stores what an activation stores: the encrypted licence, its times and its properties.
        /// </summary>
        private void StoreLicense(bool online = false, string[] hashes = null, DateTime? expiration = null, params LicensePropertyDB[] properties)
        {
            // Created ten days back and, by default, expiring thirty days ahead, so
            // ValidateExpirationTime sees a live licence unless a past date is passed; the default
            // Hash is this machine's hash split at commas, which IsLicenseBelongToCurrentMachine
            // accepts.
            var licence = new UsageInformation
            {
                CreationTime = DateTime.UtcNow.Date.AddDays(-10),
                ExpirationTime = expiration ?? DateTime.UtcNow.Date.AddDays(30),
                UpdateTime = DateTime.UtcNow,
                CustumerId = "customer-1",
                LicenseId = "licence-1",
                Hash = hashes ?? _crypto.CreateHash().Split(','),
                LicenseStrength = 0,
                ConnectedToTheNetwork = online,
                Signature = Convert.ToBase64String(new byte[256]),
                LicenseProperty = new Dictionary<string, Torrelia.License.Models.LMS_DMZ.LicenseParameters>()
            };
            // Serialised and then encrypted with ProductID, then stored under UserMachineLicense.
            string content = new LmsLicenseHandler().Serialize(licence);
            _db.Create(Consts.LicenseSettings, new LicensePropertyDB { Key = Consts.UserMachineLicense, Value = _crypto.Encrypt(content, ProductID) });
            // Creation and expiration are also kept in their own LicenseTimes collection, as an
            // activation stores them.
            _db.CreateBulk(Consts.LicenseTimes, new List<LicensePropertyDB>
            {
                new LicensePropertyDB { Key = Consts.CreationTime, Value = licence.CreationTime },
                new LicensePropertyDB { Key = Consts.ExpirationTime, Value = licence.ExpirationTime }
            });
            // With no properties given this writes an empty array, so the licence has no counters.
            _db.CreateBulk(Consts.LicenseProperties, properties);
        }

        /// <summary>
        /// The send is refused, yet the response still carries the encrypted request, so the test
        /// can check that it holds the email and the SHA-256 of the machine-name marker.
        /// </summary>
        [Fact]
        public async Task Init_builds_the_encrypted_request_and_the_refused_send_is_reported()
        {
            var response = await _manager.Init(User, true);

            Assert.Equal(LicenseStatus.DMZRequestFailed, response.Status);
            string request = _crypto.Decrypt(response.HashedLicenseRequest, ProductID);
            Assert.Contains("dana@example.com", request);
            Assert.Contains(_crypto.ComputeSha256Hash("MACHINE_NAME[" + Environment.MachineName + "]"), request);

            // The offline path builds the same kind of request without sending it, so its status
            // stays Init.
            var offline = _manager.ApplyOfflineRequest(User);
            Assert.Equal(LicenseStatus.Init, offline.Status);
            Assert.Contains("123456782", _crypto.Decrypt(offline.EncryptedLmsRequest, ProductID));
        }

        /// <summary>
        /// 123456789 differs from the accepted ID only in its last digit and is refused; an ID with
        /// a letter or an email without an at sign is refused as well. Init reports these as
        /// Unverified, ApplyOfflineRequest as InputError, and neither stores a user.
        /// </summary>
        [Fact]
        public async Task A_bad_ID_number_or_email_is_refused()
        {
            Assert.Equal(LicenseStatus.Unverified, (await _manager.Init(new UserInfo { Id = "123456789", Email = "dana@example.com" })).Status);
            Assert.Equal(LicenseStatus.Unverified, (await _manager.Init(new UserInfo { Id = "12345678a", Email = "dana@example.com" })).Status);
            Assert.Equal(LicenseStatus.InputError, _manager.ApplyOfflineRequest(new UserInfo { Id = "12345678a", Email = "dana@example.com" }).Status);
            Assert.Equal(LicenseStatus.InputError, _manager.ApplyOfflineRequest(new UserInfo { Id = "123456782", Email = "dana at example" }).Status);
            Assert.Null(_manager.GetUserInfo());
        }

        [Fact]
        public void A_garbled_key_and_a_key_not_signed_by_the_certificate_are_refused()
        {
            // Text that is not a licence key fails before any signature check, as InputError.
            Assert.Equal(LicenseStatus.InputError, _manager.Activate("not a licence key"));

            // The stored encrypted licence is read back and then removed with Deactivate, so
            // Activate gets well-formed content whose signature does not verify.
            StoreLicense();
            string unsigned = (string)_db.Read(Consts.LicenseSettings, Consts.UserMachineLicense).Single().Value;
            _manager.Deactivate();
            Assert.Equal(LicenseStatus.WrongSignature, _manager.Activate(unsigned));
            Assert.Equal(LicenseStatus.WrongSignature, _manager.ActivateOffline(new ActivateLicenseRequest { LicenseToActivate = unsigned, Counters = new string[0], Permissions = new string[0] }).Status);
            // The refused activations leave the settings collection empty.
            Assert.Empty(_db.Read(Consts.LicenseSettings, string.Empty));
        }

        [Fact]
        public void Online_activation_is_refused_by_the_licence_server()
        {
            // The server does not know this licence, so online activation returns
            // DMZLicenseNotFound.
            var result = _manager.ActivateOnline(new ActivateLicenseRequest { LicenseToActivate = "licence-1", Counters = new string[0], Permissions = new string[0] });

            Assert.Equal(LicenseStatus.DMZLicenseNotFound, result.Status);
        }

        [Fact]
        public void The_stored_licence_is_checked_for_machine_signature_and_expiry()
        {
            StoreLicense();

            // The default hashes match this machine and the expiry is thirty days out, so both
            // checks pass, while Validate flags the signature and, for a licence stored offline,
            // reports Offline alongside it.
            Assert.True(_manager.IsLicenseBelongToCurrentMachine());
            var expiration = _manager.ValidateExpirationTime();
            Assert.Equal(LicenseStatus.Activated, expiration.Status);
            Assert.Equal(DateTime.UtcNow.Date.AddDays(30), expiration.ExpirationDate.Date);
            var validity = _manager.Validate(new ValidateLicenseRequest { ValidationType = LicenseValidationType.AppUserStorage, Counters = new string[0], Permissions = new string[0] });
            Assert.Equal(LicenseStatuses.Offline | LicenseStatuses.WrongSignature, validity.Status);

            // With a hash that is not this machine's, the machine check fails.
            StoreLicense(hashes: new[] { "0123456789" });
            Assert.False(_manager.IsLicenseBelongToCurrentMachine());
        }

        [Fact]
        public void An_expired_licence_is_deactivated()
        {
            // Expired yesterday: the first check deactivates the licence and removes its stored
            // properties, and a second check still reports Deactivated.
            StoreLicense(expiration: DateTime.UtcNow.Date.AddDays(-1), properties: new LicensePropertyDB { Key = "documents", Value = 5 });

            Assert.Equal(LicenseStatus.Deactivated, _manager.ValidateExpirationTime().Status);
            Assert.Empty(_manager.GetLicenseProperties());
            Assert.Equal(LicenseStatus.Deactivated, _manager.ValidateExpirationTime().Status);
        }

        [Fact]
        public void Deactivate_with_key_keeps_the_licence_and_marks_it_deactivated()
        {
            StoreLicense();

            // DeactivateWithKey keeps the licence stored but marked, so Validate reports
            // Deactivated and returns the same encrypted key, and a second call finds the licence
            // already deactivated.
            var deactivation = _manager.DeactivateWithKey();
            Assert.Equal(LicenseStatus.Deactivated, deactivation.Status);
            var validity = _manager.Validate(new ValidateLicenseRequest { ValidationType = LicenseValidationType.AppUserStorage });
            Assert.Equal(LicenseStatuses.Offline | LicenseStatuses.Deactivated, validity.Status);
            Assert.Equal(deactivation.EncryptedDeactivationKey, validity.DeactivationKey);
            Assert.Equal(LicenseStatus.CustomerLicenseAlreadyDeactivated, _manager.DeactivateWithKey().Status);
        }

        [Fact]
        public void Deactivate_and_reset_clear_the_licence()
        {
            // An offline licence resets locally to Deactivated; with nothing left, a second Reset
            // finds no licence.
            StoreLicense(properties: new LicensePropertyDB { Key = "documents", Value = 5 });
            Assert.Equal(LicenseStatus.Deactivated, _manager.Reset());
            Assert.Equal(LicenseStatus.LicenseNotFound, _manager.Reset());

            // For an online licence Reset asks the server, which does not know it, while
            // Deactivate still clears it locally, after which no stored licence belongs to this
            // machine.
            StoreLicense(online: true);
            Assert.Equal(LicenseStatus.DMZLicenseNotFound, _manager.Reset());
            Assert.Equal(LicenseStatus.Deactivated, _manager.Deactivate());
            Assert.False(_manager.IsLicenseBelongToCurrentMachine());
        }

        [Fact]
        public void Counters_count_up_to_their_limit()
        {
            // documents allows 2 uses; unlimited has value 0, which UpdatePropertyUsage refuses to
            // count; lawyer is a plain true value.
            StoreLicense(properties: new[]
            {
                new LicensePropertyDB { Key = "documents", Value = 2, LastResetDateTime = DateTime.UtcNow },
                new LicensePropertyDB { Key = "unlimited", Value = 0 },
                new LicensePropertyDB { Key = "lawyer", Value = true }
            });

            // Trace: 0+1 = 1, then the shareable call gives 1+1 = 2, then 2+1 = 3 passes the limit
            // of 2 and is NotAllowed; 1.5 is refused as input, and OverridePropertyUsage sets the
            // usage straight back to 0.
            Assert.Equal(UpdateKeyResult.Success, _manager.UpdatePropertyUsage("documents", 1));
            Assert.Equal(UpdateKeyResult.Success, _manager.UpdatePropertyUsageShareable("documents", 1));
            Assert.Equal(UpdateKeyResult.NotAllowed, _manager.UpdatePropertyUsage("documents", 1));
            Assert.Equal(UpdateKeyResult.NotAllowedUnlimitedKey, _manager.UpdatePropertyUsage("unlimited", 1));
            Assert.Equal(UpdateKeyResult.InvalidInput, _manager.UpdatePropertyUsage("documents", 1.5));
            Assert.Equal(UpdateKeyResult.Success, _manager.OverridePropertyUsage("documents", 0));

            var properties = _manager.GetLicenseProperties().ToDictionary(p => p.Key);
            Assert.Equal(0, properties["documents"].Usage);
            Assert.Equal(true, properties["lawyer"].Value);
            // A key that was never stored is reported as NotExists.
            Assert.Equal(UpdateKeyResult.NotExists, _manager.UpdatePropertyUsageShareable("missing", 1));
        }

        /// <summary>
        /// Both update paths must reset an expired period first.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A_counter_past_its_period_is_reset_before_it_is_updated(bool shareable)
        {
            // Limit 3, already used 3, resetting every 1w with the last reset 8 days ago, so the
            // period has passed.
            StoreLicense(properties: new LicensePropertyDB { Key = "documents", Value = 3, Usage = 3, ResetsEvery = "1w", LastResetDateTime = DateTime.UtcNow.AddDays(-8) });

            var result = shareable ? _manager.UpdatePropertyUsageShareable("documents", 1) : _manager.UpdatePropertyUsage("documents", 1);

            // The usage is reset to 0 and then counted to 1, and the reset time moves to now;
            // without the reset, 3+1 would pass the limit.
            Assert.Equal(UpdateKeyResult.Success, result);
            var documents = _manager.GetLicenseProperties("documents").Single();
            Assert.Equal(1, documents.Usage);
            Assert.True(documents.LastResetDateTime > DateTime.UtcNow.AddMinutes(-1));
        }

        [Fact]
        public async Task The_user_of_the_last_request_is_kept()
        {
            // Each Init stores its user, so GetUserInfo returns the second one.
            await _manager.Init(User);
            await _manager.Init(new UserInfo { Id = "000000018", Company = "Beta", Email = "noa@example.com", Name = "Noa", Phone = "052" });

            var user = _manager.GetUserInfo();
            Assert.Equal("Noa", user.Name);
            Assert.Equal("noa@example.com", user.Email);
        }
    }
}
