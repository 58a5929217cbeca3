/*
 * Runs program services that need no WPF: the licence service from the DI container, the lawyer
 * database, signer certificates and the identification pages added to a sale agreement. The static
 * constructor points the program settings at the local licence server, a temporary licence folder
 * and a Hebrew font before any test resolves a service.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using iTextSharp.text.pdf;
using RealEstatePOS.Classes;
using RealEstatePOS.Classes.Constants;
using RealEstatePOS.IOC;
using RealEstatePOS.Models;
using RealEstatePOS.Tests.Pdf;
using RealEstatePOS.ViewModels.ParticipantsDialogs;
using Torrelia.License.Enums;
using Torrelia.License.Models;
using Xunit;

namespace RealEstatePOS.Tests.Pos
{
    /// <summary>
    /// What the program does without WPF: the licence, the sale agreement's sections, the
    /// lawyers and the signers' certificates.
    /// </summary>
    [Collection("pdf library")]
    public class PosTests
    {
        static PosTests()
        {
            ProgramSettings.Set("license.server", LocalServers.LicenseServerUrl);
            ProgramSettings.Set("license.storage", LocalServers.TempFolder());
            ProgramSettings.Set("identification.font", TestPdfs.HebrewFont);
        }

        [Fact]
        public async Task The_licence_is_not_active_and_a_request_is_created()
        {
            // No licence is stored in the fresh folder, so the check fails and the service stays
            // inactive even after a request is built.
            var service = DIContainer.Instance.Value.Resolve<ILicenseService>();

            Assert.False(service.CheckLicenseInfo());
            var request = await service.GenerateRequest(new UserInfo { Id = "123456782", Company = "Acme", Name = "Dana", Email = "dana@example.com", Phone = "050" });
            Assert.Equal(LicenseStatus.Init, request.Status);
            Assert.False(string.IsNullOrEmpty(request.HashedLicenseRequest));
            Assert.False(service.IsLicenseActive);
        }

        [Fact]
        public void Lawyers_are_added_found_updated_and_saved()
        {
            string folder = LocalServers.TempFolder();
            string configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // DbService puts RealEstatePOS/data.db under this folder, as the last assertion
            // checks, and the old value is restored afterwards.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            try
            {
                var db = new DbService();

                db.AddLawyer(new LawyerInfo { FirstName = "Dana", LastName = "Levi", LicenseNumber = "12345", Address = "Haifa" });
                // Matched by licence number; only the address changes.
                db.UpdateLawyer(new LawyerInfo { LicenseNumber = "12345", Address = "Tel Aviv" });
                Assert.Equal("Tel Aviv", db.GetLawyerByLicenseNumber("12345").Address);

                // SaveLawyers replaces the whole list, so the earlier lawyer is gone.
                db.SaveLawyers(new[] { new LawyerInfo { FirstName = "Noa", LicenseNumber = "777" } });
                Assert.Equal(new[] { "777" }, db.GetLawyers().Select(l => l.LicenseNumber));
                Assert.Null(db.GetLawyerByLicenseNumber("12345"));
                // Two lawyers with the same Id make the save throw, and the list saved before
                // stays as it was.
                Assert.ThrowsAny<Exception>(() => db.SaveLawyers(new[] { new LawyerInfo { Id = 5, LicenseNumber = "1" }, new LawyerInfo { Id = 5, LicenseNumber = "2" } }));
                Assert.Equal(new[] { "777" }, db.GetLawyers().Select(l => l.LicenseNumber));
                Assert.True(File.Exists(Path.Combine(folder, "RealEstatePOS", "data.db")));
            }
            finally
            {
                // Restored even when an assertion fails, so other tests see the original value.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            }
        }

        [Fact]
        public void A_signer_certificate_names_the_signer_and_loads_with_its_password()
        {
            var bytes = CertificateGenerator.GenerateCertificateWithKey(new SignerInfo { FullName = "Dana Levi", IdNumber = "123456782", SignerType = SignerType.BUYER });

            // The generated PFX opens with the password 123456 and carries the private key and the
            // signer's name and ID.
            var certificate = new X509Certificate2(bytes, "123456");
            Assert.True(certificate.HasPrivateKey);
            Assert.Contains("Dana Levi", certificate.Subject);
            Assert.Contains("123456782", certificate.Subject);
        }

        [Fact]
        public void A_sale_agreement_gets_identification_sections_on_new_pages()
        {
            var contract = new PdfReader(TestPdfs.Contract());

            // Four identification parts add two pages after the contract's two: the first three
            // lawyer fields land on page 3 and the fourth on page 4.
            var document = new PdfReader(PdfIdentificationParts.AddParts(contract, 4));

            Assert.Equal(2 + 2, document.NumberOfPages);
            var fields = document.AcroFields.Fields.Keys.ToList();
            Assert.Contains("txt_val_idnumber_3", fields);
            Assert.Contains("lawyer_val_0", fields);
            Assert.Equal(new[] { 3, 3, 3, 4 }, Enumerable.Range(0, 4).Select(i => (int)document.AcroFields.GetFieldPositions("lawyer_val_" + i)[0]));
        }
    }
}
