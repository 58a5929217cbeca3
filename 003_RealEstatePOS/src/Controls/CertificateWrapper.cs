/*
 * Wraps a certificate and exposes its subject's simple name as CommonName, read live from
 * BaseCert.
 */
using System.Security.Cryptography.X509Certificates;


namespace RealEstatePOS.Controls
{
    public class CertificateWrapper
    {
        public CertificateWrapper(X509Certificate2 certificate) => BaseCert = certificate;
        public X509Certificate2 BaseCert
        {
            get; set;
        }
        public string CommonName
        {
            // False selects the subject rather than the issuer; a null BaseCert throws here.
            get => BaseCert.GetNameInfo(X509NameType.SimpleName, false);
            private set
            {
            }
        }
    }
}
