/*
 * Wraps a precomputed hash in a detached CMS SignedData signature, with the signing handed to
 * TorreliaSignatureFactory so the key is used only through TorreliaSigner. The signed attributes
 * carry the content type, the given hash as message digest, an ESS signing-certificate-v2
 * reference and a signature policy entry, and the signer's Windows certificate chain is embedded.
 * After signing, an RFC 3161 timestamp over the signature value is requested and added as an
 * unsigned attribute. If that step fails in any way, the encoding without a timestamp is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using log4net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
namespace RealEstatePOS.Classes
{
    internal class TorreliaCmsSigner
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TorreliaCmsSigner));
        /// <summary>
        /// The hash is placed unchanged in the message-digest attribute, so the caller must pass
        /// the digest of the content being signed.
        /// </summary>
        public static byte[] SignHash(byte[] hash, X509Certificate2 signingCert)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                var skid = signingCert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault();
                Org.BouncyCastle.X509.X509Certificate bouncyCert = DotNetUtilities.FromX509Certificate(signingCert);
                var gen = new CmsSignedDataGenerator();

                // SHA-256 over the certificate's DER bytes binds the signature to this exact
                // certificate through the signing-certificate-v2 attribute.
                byte[] certHash = sha256.ComputeHash(signingCert.RawData);
                var algoIdSha256 = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance);
                var essCertId = new EssCertIDv2(algoIdSha256, certHash);
                var signingCertV2 = new SigningCertificateV2(new[] { essCertId });

                Org.BouncyCastle.Asn1.Cms.Attribute attrContentType = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.Pkcs9AtContentType, new DerSet(CmsObjectIdentifiers.Data));
                Org.BouncyCastle.Asn1.Cms.Attribute attrMessageDigest = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.Pkcs9AtMessageDigest, new DerSet(new DerOctetString(hash)));
                Org.BouncyCastle.Asn1.Cms.Attribute attrSignedCertificate = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(signingCertV2.ToAsn1Object()));
                // The signature policy attribute holds only a DER NULL value.
                Org.BouncyCastle.Asn1.Cms.Attribute attrSignaturePolicyId = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAAEtsSigPolicyID, new DerSet(DerNull.Instance));

                Asn1EncodableVector signedAttributesVector = new Asn1EncodableVector(attrContentType, attrMessageDigest, attrSignedCertificate, attrSignaturePolicyId);

                // The signer info takes its signed attributes from the table above and calls
                // TorreliaSignatureFactory to compute the signature over them.
                var signerInfoGen = new SignerInfoGeneratorBuilder().
                        WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(new Org.BouncyCastle.Asn1.Cms.AttributeTable(signedAttributesVector))).
                        Build(new TorreliaSignatureFactory(signingCert), bouncyCert);
                gen.AddSignerInfoGenerator(signerInfoGen);
                using (X509Chain chain = X509Chain.Create())
                {
                    // The chain is built without revocation checks, with every verification flag
                    // relaxed and a one-second fetch timeout. The Build result is not checked, so
                    // whatever elements Windows assembles, including the signing certificate
                    // itself, are embedded.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(1);
                    chain.Build(signingCert);
                    List<Org.BouncyCastle.X509.X509Certificate> chainCerts =
                        chain.ChainElements.Cast<X509ChainElement>()
                            .Select(ce => DotNetUtilities.FromX509Certificate(ce.Certificate))
                            .ToList();

                    gen.AddCertificates(Org.BouncyCastle.Utilities.Collections.CollectionUtilities.CreateStore(chainCerts));
                    // Passing false for encapsulation keeps the content out of the output and
                    // gives a detached signature.
                    CmsSignedData signedData = gen.Generate(CmsSignedGenerator.Data, new CmsProcessableByteArray(new byte[0]), false);
                    try
                    {
                        log.Debug("adding timestamp...");
                        // Only one signer was added, so the first one is the one to timestamp.
                        SignerInformation signerInfo = signedData.GetSignerInfos().GetSigners().OfType<SignerInformation>().FirstOrDefault();
                        HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) };
                        var timestampRequestGen = new TimeStampRequestGenerator();

                        // Asks the timestamp authority to include its certificate in the token.
                        timestampRequestGen.SetCertReq(true);
                        // The timestamp imprint is the SHA-256 of the signature value, not of the
                        // document, and the nonce is the current tick count.
                        var rr = sha256.ComputeHash(signerInfo.GetSignature());
                        TimeStampRequest timestampRequest = timestampRequestGen.Generate(TspAlgorithms.Sha256, rr, BigInteger.ValueOf(DateTime.Now.Ticks));
                        byte[] timestampRequestBytes = timestampRequest.GetEncoded();

                        // The timestamp server is the setting timestamp.url (DigiCert's by default).
                        var timestampContent = new ByteArrayContent(timestampRequestBytes);
                        timestampContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/timestamp-query");
                        timestampContent.Headers.ContentLength = timestampRequestBytes.Length;
                        // This call blocks, bounded by the client's five-second timeout.
                        var resp = client.PostAsync(System.Configuration.ConfigurationManager.AppSettings["timestamp.url"] ?? "http://timestamp.digicert.com", timestampContent).Result;
                        var respBytes = resp.Content.ReadAsByteArrayAsync().Result;
                        TimeStampResponse timestampResponse = new TimeStampResponse(respBytes);

                        // Validate throws when the response's status, imprint or nonce does not
                        // match the request, which sends control to the catch below.
                        timestampResponse.Validate(timestampRequest);

                        TimeStampToken timestampToken = timestampResponse.TimeStampToken;
                        Org.BouncyCastle.Asn1.Cms.Attribute attrTimestampToken =
                            new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
                            new DerSet(Asn1Object.FromByteArray(timestampToken.GetEncoded())));
                        var vector = new Asn1EncodableVector(attrTimestampToken); 
                        Org.BouncyCastle.Asn1.Cms.AttributeTable unsignedAttributes = new Org.BouncyCastle.Asn1.Cms.AttributeTable(vector);

                        // Unsigned attributes are not covered by the signature, so adding the
                        // token leaves it valid. This replaces any unsigned attributes the signer
                        // already had.
                        signerInfo = SignerInformation.ReplaceUnsignedAttributes(signerInfo, unsignedAttributes);
                        var signerInfoNew = new SignerInformationStore(signerInfo);
                        var signedDataNew = CmsSignedData.ReplaceSigners(signedData, signerInfoNew);
                        byte[] cmsSignedMessageWithTimestampBytes = signedDataNew.GetEncoded();

                        return cmsSignedMessageWithTimestampBytes;
                    }
                    catch (Exception e)
                    {
                        // Network errors, timeouts and failed validation all land here and return
                        // the same signature without a timestamp.
                        log.Warn($"Timetamping failed: {e}, returning the result without timestamp...");
                        return signedData.GetEncoded();
                    }
                }
            }
        }
    }
}
