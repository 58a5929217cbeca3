using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using PDFSigningApp;
using PDFSigningApp.Classes;
using PDFSigningApp.Classes.PdfScan;
using RealEstatePOS.Classes;
using RealEstatePOS.Classes.Constants;
using RealEstatePOS.IOC;
using RealEstatePOS.Models;
using RealEstatePOS.Tests.Pdf;
using RealEstatePOS.Tests.Pos;
using RealEstatePOS.ViewModels.ParticipantsDialogs;
using TimestampServer;
using Xunit;

namespace RealEstatePOS.Tests.Lawyer
{
    /// <summary>
    /// The lawyer's certificate, details and signature, with a timestamp from the timestamp
    /// stand-in on 127.0.0.1.
    /// </summary>
    [Collection("pdf library")]
    public class LawyerSigningTests
    {
        /// <summary>
        /// Static, so one server and one TSA key serve every test in the class, and tokens are
        /// validated against this same instance's Certificate.
        /// </summary>
        private static readonly TimestampServerStub Tsa;
        private static readonly string TsaUrl;

        static LawyerSigningTests()
        {
            int port = LocalServers.FreePort();
            Tsa = new TimestampServerStub(port);
            // Built from the same port the server was started on, so setting timestamp.url to
            // TsaUrl points the signer at this server.
            TsaUrl = $"http://127.0.0.1:{port}/";
        }

        /// <summary>A lawyer's certificate with its key: names in the subject alternative name, the licence in the OU.</summary>
        private static X509Certificate2 LawyerCertificate(bool withNames = true)
        {
            using (var rsa = RSA.Create(2048))
            {
                // The licence number follows "Lawyer " in the OU, and GetLawyerInfo is expected to
                // return it as 12345.
                var request = new CertificateRequest("CN=Dana Levi, OU=Lawyer 12345", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                if (withNames)
                {
                    // A directoryName with given name and surname attributes; when withNames is
                    // false it is left out, and the details test expects GetLawyerInfo to return
                    // null.
                    var names = new GeneralNames(new GeneralName(GeneralName.DirectoryName, new X509Name("GIVENNAME=Dana,SURNAME=Levi")));
                    // Added as a non-critical extension whose value is the DER encoding of the
                    // GeneralNames built above.
                    request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509Extension("2.5.29.17", names.GetEncoded(), false));
                }
                var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
                // Round-tripped through a PFX with Exportable, so the returned certificate carries
                // its own copy of the private key that stays usable after the using block disposes
                // rsa.
                return new X509Certificate2(certificate.Export(X509ContentType.Pfx, "pw"), "pw", X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>The CMS signature of a field and the bytes it covers.</summary>
        private static (SignerInformation, PdfDictionary) Signature(byte[] pdf, string field)
        {
            // The byte range holds offset and length pairs, for example [0, 1000, 9000, 500]
            // copies bytes 0 to 999 and 9000 to 9499, skipping the hole that holds /Contents.
            var dictionary = new PdfReader(pdf).AcroFields.GetSignatureDictionary(field);
            var range = dictionary.GetAsArray(PdfName.Byterange);
            var signed = new MemoryStream();
            for (int i = 0; i < range.Size; i += 2)
                signed.Write(pdf, range.GetAsNumber(i).IntValue, range.GetAsNumber(i + 1).IntValue);
            // ReadObject parses a single DER object, so zero bytes after the CMS in the reserved
            // /Contents space are not read.
            var content = Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(new Asn1InputStream(dictionary.GetAsString(PdfName.Contents).GetOriginalBytes()).ReadObject());
            // The covered bytes are given as detached content, so Verify recomputes the digest
            // over exactly the bytes the byte range names.
            var cms = new CmsSignedData(new CmsProcessableByteArray(signed.ToArray()), content);
            // Single fails the test if the CMS holds no signer or more than one.
            return (cms.GetSignerInfos().GetSigners().Single(), dictionary);
        }

        [Fact]
        public void The_lawyer_signature_verifies_names_the_lawyer_and_carries_a_timestamp()
        {
            // Set in each test that signs, so the result does not depend on which test ran before.
            ProgramSettings.Set("timestamp.url", TsaUrl);
            var certificate = LawyerCertificate();

            var signed = PdfSigner.SignPDF(TestPdfs.Contract(), new[] { "seller" }, TestPdfs.Png(40, 20), certificate);

            var (signer, dictionary) = Signature(signed, "seller");
            Assert.True(signer.Verify(DotNetUtilities.FromX509Certificate(certificate)));
            // A null SignedContent means the CMS is detached and the PDF bytes are not embedded in
            // it.
            Assert.Null(new CmsSignedData(dictionary.GetAsString(PdfName.Contents).GetOriginalBytes()).SignedContent);
            Assert.Equal("Dana Levi", dictionary.GetAsString(PdfName.Name).ToUnicodeString());
            // The token sits in the unsigned attributes, so adding it leaves the signed
            // attributes, and with them Verify, unchanged.
            var attribute = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            var token = new TimeStampToken(new CmsSignedData(attribute.AttrValues[0].GetEncoded()));
            token.Validate(Tsa.Certificate);
            // The imprint must be SHA-256 of the signature value itself, not of the document,
            // which shows the token stamps this signature.
            Assert.Equal(SHA256.HashData(signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
        }

        [Fact]
        public void Without_a_timestamp_server_the_signature_still_verifies_without_a_token()
        {
            // A fresh port with no server started on it, so the timestamp request fails and
            // signing is expected to go on without a token.
            ProgramSettings.Set("timestamp.url", $"http://127.0.0.1:{LocalServers.FreePort()}/");
            var certificate = LawyerCertificate();

            var signed = PdfSigner.SignPDF(TestPdfs.Contract(), new[] { "seller" }, TestPdfs.Png(40, 20), certificate);

            var (signer, _) = Signature(signed, "seller");
            Assert.True(signer.Verify(DotNetUtilities.FromX509Certificate(certificate)));
            // The null-conditional also lets a signer with no unsigned attributes at all pass.
            Assert.Null(signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken]);
        }

        [Fact]
        public void The_lawyer_details_come_from_the_certificate()
        {
            var lawyer = BouncyCastleHelper.GetLawyerInfo(LawyerCertificate().RawData);

            Assert.Equal(("Dana", "Levi", "12345"), (lawyer.FirstName, lawyer.LastName, lawyer.LicenseNumber));
            // The OU still holds the licence here, yet without the names GetLawyerInfo is expected
            // to give null.
            Assert.Null(BouncyCastleHelper.GetLawyerInfo(LawyerCertificate(false).RawData));
        }

        [Fact]
        public void One_press_fills_the_sections_and_signs_the_lawyer_and_every_signature_survives_two_saves()
        {
            ProgramSettings.Set("identification.font", TestPdfs.HebrewFont);
            ProgramSettings.Set("timestamp.url", $"http://127.0.0.1:{LocalServers.FreePort()}/");
            TestPdfs.Services();
            var buyer = new Models.SignerInfo { FullName = "Noa Cohen", IdNumber = "123456782", SignerType = SignerType.BUYER };
            // Only one participant, so the first identification part gets the buyer's name and ID
            // and the second part's ID field stays empty.
            DIContainer.Instance.Value.Resolve<IAppStateService>().CurrentParticipants = new ParticipantsInfo { Participants = new[] { buyer } };
            // Each call makes a separate key, so each signature can only verify against its own
            // signer's certificate.
            var (service, buyerCertificate, lawyerCertificate) = (new Pdf2Img(), LawyerCertificate(), LawyerCertificate());
            var withField = service.SetSignatureFieldAtPosition(TestPdfs.Contract(), 1, 100, 100, 150, 50, "b_Noa Cohen_123456782_abcde", true);
            var agreement = PdfIdentificationParts.AddParts(new PdfReader(withField), 2);
            // The buyer signs before the lawyer, so the lawyer signature and both save rounds must
            // leave the bytes in the buyer's byte range untouched for its check to pass.
            var signed = service.SignPDF(agreement, TestPdfs.Png(40, 20), ImageFormat.IFF_PNG, 0, 0, 0, 0, 1, new[] { "b_Noa Cohen_123456782_abcde" }, false, buyerCertificate, DigestAlgorithm.SHA256, null);
            var lawyer = new LawyerInfo { FirstName = "Dana", LastName = "Levi", LicenseNumber = "12345", Address = "Haifa" };

            var document = PdfIdentificationParts.SignLawyer(signed, lawyer, "הסכם מכר", 2, TestPdfs.Png(40, 20), lawyerCertificate);
            var texts = new List<TextFieldPosition> { new TextFieldPosition { Name = "txt_val_name_0", Text = "Noa Cohen" } };
            // Each round replaces document with the newly written bytes, and field values and
            // signatures are checked only after the second round.
            for (int save = 0; save < 2; save++)
            {
                service.SetNamedComments(document, new List<CommentPosition>(), out document);
                service.SetFieldValues(document, 0, texts, new List<CheckBoxGroup>(), out document);
            }

            var form = new PdfReader(document).AcroFields;
            Assert.Equal(("Dana Levi", "12345", "Haifa"), (form.GetField("txt_val_lawyername_0"), form.GetField("txt_val_license_0"), form.GetField("txt_val_address_0")));
            Assert.Equal(("Noa Cohen", "123456782"), (form.GetField("txt_val_name_0"), form.GetField("txt_val_idnumber_0")));
            Assert.True(string.IsNullOrEmpty(form.GetField("txt_val_idnumber_1")));
            // Sorted so the order GetSignatureNames returns does not matter, and no save may add
            // or drop a signature field.
            Assert.Equal(new[] { "b_Noa Cohen_123456782_abcde", "lawyer_val_0" }, form.GetSignatureNames().Cast<string>().OrderBy(n => n));
            Assert.True(Signature(document, "b_Noa Cohen_123456782_abcde").Item1.Verify(DotNetUtilities.FromX509Certificate(buyerCertificate)));
            Assert.True(Signature(document, "lawyer_val_0").Item1.Verify(DotNetUtilities.FromX509Certificate(lawyerCertificate)));
        }
    }
}
