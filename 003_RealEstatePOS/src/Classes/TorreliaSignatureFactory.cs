using System.Net.Http;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Tsp;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using log4net;
using RealEstatePOS.Models;
using RealEstatePOS.Classes;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Utilities.Net;
using Org.BouncyCastle.Asn1.Ocsp;

namespace RealEstatePOS.Classes {
    /// <summary>
    /// Reports SHA-256 with RSA as the algorithm. The actual signing is passed to TorreliaSigner
    /// over the given certificate, so the signature must really use that algorithm.
    /// </summary>
    public class TorreliaSignatureFactory : ISignatureFactory {
        /// <summary>
        /// Identifier reported to CMS as the signature algorithm; it is created with no parameters
        /// field.
        /// </summary>
        private readonly AlgorithmIdentifier algID;
        private readonly X509Certificate2 _signingCert;

        public TorreliaSignatureFactory(X509Certificate2 signingCert)
        {
            algID = new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption);
            // The certificate is kept so each calculator can sign with it.
            _signingCert = signingCert;
        }

        public object AlgorithmDetails
        {
            get { return algID; }
        }

        /// <summary>
        /// The CMS signer-info generator writes the encoded signed attributes into the calculator's
        /// stream, and DefaultSignatureCalculator returns TorreliaSigner's signature over those
        /// bytes as the result. A new TorreliaSigner is made on each call, so calculators share no
        /// signing state.
        /// </summary>
        public IStreamCalculator<IBlockResult> CreateCalculator()
        {
            ISigner sig = new TorreliaSigner(_signingCert);
            return new DefaultSignatureCalculator(sig);
        }
    }
}
