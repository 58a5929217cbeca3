using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;

namespace RealEstatePOS.Classes
{
    /// <summary>
    /// The ISigner that TorreliaSignatureFactory hands out: it collects the data (the DER signed
    /// attributes) and signs it with the certificate's private key, RSA PKCS#1 v1.5 over SHA-256,
    /// so the key may stay in the Windows store or on a smart card.
    /// </summary>
    public class TorreliaSigner : ISigner
    {
        private readonly X509Certificate2 _certificate;
        private readonly MemoryStream _data = new MemoryStream();

        public TorreliaSigner(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        public string AlgorithmName => "SHA-256withRSA";

        public void Init(bool forSigning, ICipherParameters parameters) => Reset();

        public void Update(byte input) => _data.WriteByte(input);

        public void BlockUpdate(byte[] input, int inOff, int inLen) => _data.Write(input, inOff, inLen);

        public void BlockUpdate(ReadOnlySpan<byte> input) => _data.Write(input);

        public int GetMaxSignatureSize()
        {
            using (var rsa = _certificate.GetRSAPublicKey())
                return rsa.KeySize / 8;
        }

        public byte[] GenerateSignature()
        {
            using (var rsa = _certificate.GetRSAPrivateKey())
                return rsa.SignData(_data.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        public bool VerifySignature(byte[] signature)
        {
            using (var rsa = _certificate.GetRSAPublicKey())
                return rsa.VerifyData(_data.ToArray(), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        public void Reset() => _data.SetLength(0);
    }
}
