/*
 * Creates a new RSA key pair and a self-signed X.509 v3 certificate for one signer, then packs the
 * private key and certificate into a password-protected PKCS#12 blob and returns its bytes. The
 * key size comes from the key.size setting, and the signature algorithm follows from that size.
 * Any exception is logged with the signer's ID number and gives a null result.
 */
using System;
using System.IO;
using System.Collections.Generic;
using log4net;
using RealEstatePOS.Models;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using RealEstatePOS.Classes.Constants;
using System.Configuration;


namespace RealEstatePOS.Classes
{
    internal class CertificateGenerator
    {
        private static readonly ILog log = LogManager.GetLogger("CertificateGenerator");

        public static byte[] GenerateCertificateWithKey(Models.SignerInfo signerInfo)
        {
            try
            {
                // Commas in the name are escaped so X509Name does not split them into separate
                // RDNs; FullName "A, B" becomes "CN=A\, B [AuthType]@IdNumber".
                string subject = "CN=" + signerInfo.FullName.Replace(",", "\\,") + " [" + 
                                 signerInfo.AuthType + "]@" + signerInfo.IdNumber;
                // Buyers and sellers get an extra T (title) attribute with a role word; any other
                // signer type adds nothing.
                subject += signerInfo.SignerType == SignerType.BUYER ? ",T=קונה" : signerInfo.SignerType == SignerType.SELLER ? ",T=מוכר" : "";
                int KEY_SIZE = 2048;
                // The setting is used only if it parses and is a nonzero multiple of 512. "3072"
                // is taken, while "3000", "0" or a missing value keep 2048.
                if (int.TryParse(ConfigurationManager.AppSettings["key.size"], out int key_size) && key_size % 512 == 0 && key_size != 0)
                {
                    KEY_SIZE = key_size;
                }

                var keyPairGenerator = new RsaKeyPairGenerator();
                KeyGenerationParameters keyGenerationParameters = new KeyGenerationParameters(
                    new SecureRandom(), KEY_SIZE);
                keyPairGenerator.Init(keyGenerationParameters);
                AsymmetricCipherKeyPair keyPair = keyPairGenerator.GenerateKeyPair();

                X509Name name = new X509Name(true, subject);
                var certificateGenerator = new X509V3CertificateGenerator();
                certificateGenerator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
                // Issuer and subject are the same name, and the certificate is signed with its own
                // private key, so it is self-signed.
                certificateGenerator.SetIssuerDN(name);
                certificateGenerator.SetNotBefore(DateTime.UtcNow);
                certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(4));
                certificateGenerator.SetSubjectDN(name);
                certificateGenerator.SetPublicKey(keyPair.Public);

                // Both extensions are critical: the certificate is not a CA, and its key may be
                // used only for non-repudiation.
                certificateGenerator.AddExtension(X509Extensions.BasicConstraints,
                    true, new BasicConstraints(false));
                certificateGenerator.AddExtension(X509Extensions.KeyUsage,
                    true, new KeyUsage(KeyUsage.NonRepudiation));

                string signatureName = "SHA256WITHRSA";
                // Keys below 2048 bits, such as 1024 or 1536, are signed with SHA-1 instead of
                // SHA-256.
                if (KEY_SIZE < 2048)
                {
                    signatureName = "SHA1WITHRSA";
                }
                ISignatureFactory signatureFactory = new Asn1SignatureFactory(signatureName,
                    keyPair.Private, new SecureRandom());
                Org.BouncyCastle.X509.X509Certificate bouncyCastleCert = certificateGenerator.Generate(signatureFactory);
                var bouncyCastleCertEntry = new X509CertificateEntry(bouncyCastleCert);
                var pkcsStore = new Pkcs12StoreBuilder().Build();
                // Attaches a provider-name attribute to the key entry, naming the Microsoft
                // enhanced RSA/AES provider.
                Dictionary<DerObjectIdentifier, Asn1Encodable> attr = new Dictionary<DerObjectIdentifier, Asn1Encodable>()
                {
                    {new DerObjectIdentifier("1.3.6.1.4.1.311.17.1"), new DerBmpString("Microsoft Enhanced RSA and AES Cryptographic Provider")}
                };
                var asymmetricKeyEntry = new AsymmetricKeyEntry(keyPair.Private, attr);
                // The key is stored under the alias "private" with a one-certificate chain.
                pkcsStore.SetKeyEntry("private", asymmetricKeyEntry, new[] { bouncyCastleCertEntry });
                using (var msStore = new MemoryStream())
                {
                    // The store is sealed with the fixed password in this code, so whoever reads
                    // the returned bytes needs that same password.
                    pkcsStore.Save(msStore, "123456".ToCharArray(), new SecureRandom());
                    return msStore.ToArray();
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to generate certificate for signer: " +
                    signerInfo.IdNumber, e);
            }

            return null;
        }
    }
}
