/*
 * Reads a DER-encoded X.509 certificate and fills a LawyerInfo from it. Given name and surname
 * come from the first directory-name entry of the subject alternative name extension, and the
 * license number comes from the subject DN's first OU value. A missing extension returns null at
 * once, and any exception during parsing is logged and also ends in null.
 */
using System;
using System.Linq;
using log4net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using RealEstatePOS.ViewModels.ParticipantsDialogs;

namespace RealEstatePOS.Classes
{
    public class BouncyCastleHelper
    {
        private static readonly ILog logger = LogManager.GetLogger("BouncyCastleHelper");

        public static LawyerInfo GetLawyerInfo(byte[] certificate)
        {
            LawyerInfo lawyerInfo = new LawyerInfo();
            X509CertificateParser parser = new X509CertificateParser();
            X509Certificate cert = parser.ReadCertificate(certificate);
            var extValue = cert.GetExtensionValue(new DerObjectIdentifier("2.5.29.17"));
            if (extValue == null)
            {
                logger.Error("Could not detect subject alternative name extension in the certificate");
                return null;
            }

            try
            {
                // The octet string wraps DER-encoded GeneralNames, so it is unwrapped before
                // GetInstance.
                Asn1Object asn1Obj = Asn1Object.FromByteArray(extValue.GetOctets());
                GeneralNames generalNames = GeneralNames.GetInstance(asn1Obj);
                var generalName = generalNames.GetNames().FirstOrDefault(gn => gn.TagNo == GeneralName.DirectoryName);
                var subjectAltNameAttributes = generalName.Name as X509Name;
                var firstNameOid = subjectAltNameAttributes.GetValueList(X509Name.GivenName).OfType<string>().FirstOrDefault();
                var lastNameOid = subjectAltNameAttributes.GetValueList(X509Name.Surname).OfType<string>().FirstOrDefault();
                // Only the last space-separated word of the OU is kept: "Reg No 4711" gives
                // "4711". With no OU, Split throws and the catch returns null.
                var licenseNumber = cert.SubjectDN.GetValueList(X509Name.OU).OfType<string>().FirstOrDefault().Split(' ').Last();

                lawyerInfo.FirstName = firstNameOid;
                lawyerInfo.LastName = lastNameOid;
                lawyerInfo.LicenseNumber = licenseNumber;

                return lawyerInfo;
            }
            catch (Exception e)
            {
                logger.Error($"Could not parse lawyer certificate: {e}");
            }

            return null;
        }
    }
}
