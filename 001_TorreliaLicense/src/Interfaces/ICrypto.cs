/*
 * Contract for licence cryptography: encrypting and decrypting text with a passphrase, SHA-256
 * hashing, creating a hash and checking a hash list against a licence strength, and signing files
 * and checking signatures or signed data with X.509 certificates.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Torrelia.License.Interfaces
{
    /// <summary>
    /// Encryption, hashing and signature checks of licences (CryptoHandler).
    /// </summary>
    internal interface ICrypto
    {
        string Decrypt(string cipherText, string passPhrase);
        string Encrypt(string plainText, string passPhrase);
        bool SignFile(string filePath, X509Certificate2 cert);
        bool ValidateSignature(byte[] file, X509Certificate2 cert);
        string ComputeSha256Hash(string rawData);
        bool VerifyHash(IList<string> hash, int licenseStrength);
        string CreateHash();
        bool VerifySignedData(string text, byte[] signature, X509Certificate2 certificate);
    }
}
