using Torrelia.License.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Torrelia.License.Handlers
{
    /// <summary>
    /// High level encryption/decryption of AES128/256 with attached Initialization Vector (IV)
    /// including way to temper prove the file (sha256 hashing)
    /// </summary>

    internal class CryptoHandler : ICrypto
    {
        /// <summary>
        /// Used as both the AES block size and the derived key length: 128 bits, so salt, IV and
        /// key are each 16 bytes. Changing it makes every license encrypted before the change
        /// undecryptable.
        /// </summary>
        private const int _keysize = 128;
        /// <summary>
        /// Encrypt and Decrypt must use the same PBKDF2 iteration count, or the derived key
        /// differs.
        /// </summary>
        private const int _derivationIterations = 1000;

        /// <summary>
        /// Holds methods to log generic messages
        /// </summary>
        private Action<string> _logDebug;

        /// <summary>
        /// Holds methods to log error messages
        /// </summary>
        private Action<string> _logError;

        /// <summary>
        /// Initializes a new instance of the <see cref="CryptoHandler"/> class.
        /// </summary>
        /// <param name="logD"></param>
        /// <param name="logE"></param>
        public CryptoHandler(Action<string> logD = null, Action<string> logE = null)
        {
            this._logDebug = logD;
            this._logError = logE;
        }


        /// <summary>
        /// Decrypt a license
        /// </summary>
        /// <param name="cipherText">the content of the license</param>
        /// <param name="passPhrase">the passpharse to use when decrypt the license</param>
        /// <returns></returns>
        public string Decrypt(string cipherText, string passPhrase)
        {
            // Expected layout after Base64 decoding is a 16-byte salt, a 16-byte IV, then the
            // cipher text, as Encrypt writes it. Invalid Base64 throws FormatException.
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(_keysize / 8).ToArray();
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(_keysize / 8).Take(_keysize / 8).ToArray();
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((_keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((_keysize / 8) * 2)).ToArray();
            // The key comes from the passphrase and the stored salt, so the same passphrase yields
            // a different key for every license.
            var keyBytes = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, _derivationIterations).GetBytes(_keysize / 8);
            using (var symmetricKey = new RijndaelManaged())
            {
                symmetricKey.BlockSize = _keysize;
                symmetricKey.Mode = CipherMode.CBC;
                symmetricKey.Padding = PaddingMode.PKCS7;
                using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                using (var stream = new MemoryStream(cipherTextBytes))
                using (var cs = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                {
                    // With PKCS7 the plain text is never longer than the cipher text, so this
                    // buffer is always large enough. Reads take at most 64 bytes at a time until
                    // the stream ends.
                    var decryptedData = new byte[cipherTextBytes.Length * 2]; //the size after decrypt the data
                    int decryptedCount = 0;
                    int totalDecryptedCount = 0;
                    while ((decryptedCount = cs.Read(decryptedData, totalDecryptedCount, Math.Min(64, decryptedData.Length - totalDecryptedCount))) > 0)
                    {
                        totalDecryptedCount += decryptedCount;
                    }
                


                    // A wrong passphrase or altered bytes usually fail the padding check with a
                    // CryptographicException; otherwise they come out as garbled text.
                    return Encoding.UTF8.GetString(decryptedData, 0, totalDecryptedCount);
                }
            }
        }


        /// <summary>
        /// Encrypt a license before we writing it to the storage
        /// </summary>
        /// <param name="plainText">Un-encrypt license that we recived from the LMS server</param>
        /// <param name="passPhrase">The encryption passphares to use</param>
        /// <returns></returns>
        public string Encrypt(string plainText, string passPhrase)
        {
            // A fresh random salt and IV on every call, so encrypting the same text twice gives
            // different output.
            var saltStringBytes = Generate128BitsOfRandomEntropy();
            var ivStringBytes = Generate128BitsOfRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            var keyBytes = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, _derivationIterations).GetBytes(_keysize / 8);
            using (var symmetricKey = new RijndaelManaged())
            {
                symmetricKey.BlockSize = _keysize;
                symmetricKey.Mode = CipherMode.CBC;
                symmetricKey.Padding = PaddingMode.PKCS7;
                using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                using (var memoryStream = new MemoryStream())
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    // Output is Base64 of salt + IV + cipher text. Example: 5 bytes of text pad to
                    // one 16-byte block, 48 bytes in all, which is 64 Base64 characters.
                    var cipherTextBytes = saltStringBytes;
                    cipherTextBytes = cipherTextBytes.Concat(ivStringBytes).ToArray();
                    cipherTextBytes = cipherTextBytes.Concat(memoryStream.ToArray()).ToArray();
                    memoryStream.Close();
                    cryptoStream.Close();
                    return Convert.ToBase64String(cipherTextBytes);
                }
            }
        }


        /// <summary>
        /// Sign a file
        /// </summary>
        /// <param name="filePath">The licnese file path</param>
        /// <param name="cert">The certificate to sing with</param>
        /// <returns></returns>
        public bool SignFile(string filePath, X509Certificate2 cert)
        {
            // Whitespace is kept because it is part of the signed content. A null XmlResolver
            // stops external resources being fetched while loading.
            XmlDocument xmlDoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            xmlDoc.Load(filePath);

            // Create a SignedXml object.
            SignedXml signedXml = new SignedXml(xmlDoc) { SigningKey = cert?.PrivateKey };

            // Create a reference to be signed.
            Reference reference = new Reference();
            // An empty URI makes the reference cover the whole document.
            reference.Uri = "";

            // Add an enveloped transformation to the reference.
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            // The enveloped transform leaves the Signature element out of the digest, so appending
            // it below does not break the signature.
            reference.AddTransform(env);


            // Add the reference to the SignedXml object.
            signedXml.AddReference(reference);

            // Compute the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the element to the XML document.
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
            // Overwrites the input file with the signed document.
            xmlDoc.Save(filePath);
            return true;
        }

        /// <summary>
        /// Validate possible data-tempering by calculate a hash value of the license detail
        /// </summary>
        /// <param name="file">the decrypted license file</param>
        /// <param name="cert">The cert data</param>
        /// <returns></returns>
        public bool ValidateSignature(byte[] file, X509Certificate2 cert)
        {
            if (cert == null)
                return false;

            // Whitespace is preserved to match how SignFile signed the document; any whitespace
            // change fails the check.
            XmlDocument xmlDoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };

            using (MemoryStream ms = new MemoryStream(file))
            {
                xmlDoc.Load(ms);
                // CheckSignature(cert, true) below checks with the certificate's public key only;
                // the certificate itself is not chain-validated.
                SignedXml signedXml = new SignedXml(xmlDoc);
                // Only the first Signature element is checked. A document without one makes
                // LoadXml throw.
                var nodeList = xmlDoc.GetElementsByTagName("Signature");
                //Loading Signature into SignedXML object
                signedXml.LoadXml((XmlElement)nodeList[0]);

                //Checking Signature with Public portion of Certificate
                return signedXml.CheckSignature(cert, true);
            }

        }
        /// <summary>
        /// Create SHA256 hashing to a plain text string
        /// </summary>
        /// <param name="rawData">string to hash</param>
        /// <returns></returns>
        /// <example> this.ComputeSha256Hash("WIN-080875");</example>
        public string ComputeSha256Hash(string rawData)
        {
            // Null or empty input gives null. CreateHash keeps it as an empty entry and VerifyHash
            // skips it.
            if (string.IsNullOrEmpty(rawData))
                return null;

            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                var builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Lowercase hex, two characters per byte. Only the first 10 characters, the
                    // first 5 digest bytes, are kept below: bytes 0A FF 12 34 56 … give
                    // "0aff123456".
                    builder.Append(bytes[i].ToString("x2"));
                }

                //Note: taking the first 10 characters was raised from security
                //note2: The result from this method is part of the 'user' and should be passed to the LMS
                string result = builder.ToString().Substring(0, 10);
                this._logDebug($"Torrelia.License | ComputeSha256Hash - {rawData} = [{result}]");
                return result;
            }
        }


        /// <summary>
        /// Compare if local info machine and user credentials are equals to the sha256 hash
        /// 
        /// </summary>
        /// <param name="hash"></param>
        /// <param name="licenseStrength"></param>
        /// <returns></returns>
        public bool VerifyHash(IList<string> hash, int licenseStrength)
        {
            // Counts machine criteria whose truncated hash appears in the license list. Each
            // criterion counts at most once, however often its hash is listed.
            int validationCounter = 0;

            var defaultFiles = ReflectionHandler<IMachineCriteria>.GetModels(this._logError);
            foreach (IMachineCriteria item in defaultFiles)
            {
                // License entries are lowercased before comparing because computed hashes are
                // always lowercase. Criteria with empty values never match.
                string currProp = this.ComputeSha256Hash(item.Get());

                //Note - This fields is not always relevant - during runtime we are testing if the 
                //currProp is valid
                if (!string.IsNullOrEmpty(currProp) && hash.Any(x => x?.ToLower() == currProp))
                    validationCounter++;
            }
            _logDebug($"Torrelia.License | VerifyHash - Actual strength count [{validationCounter}], " +
                     $"Minimum strength count from license = [{licenseStrength + 1}]");

            // licenseStrength is zero-based: strength 2 needs at least 3 matching criteria, and
            // strength 0 needs 1.
            if (validationCounter >= licenseStrength + 1)   // counter is 0 base +1 need to count it as 1 base
                return true;

            return false;
        }

        /// <summary>
        /// Create a hash of user + machine data that the LMS server can compare to
        /// </summary>
        /// <returns></returns>
        public string CreateHash()
        {
            // One entry per criterion in enumeration order, comma separated; an empty criterion
            // leaves an empty slot, e.g. "0aff123456,,1a2b3c4d5e". VerifyHash matches entries
            // regardless of order.
            var defaultFiles = ReflectionHandler<IMachineCriteria>.GetModels(this._logError);
            List<string> list = new List<string>();
            foreach (IMachineCriteria item in defaultFiles)
            {
                list.Add(this.ComputeSha256Hash(item.Get()));
            }

            return string.Join(",", list.ToArray());

        }

        /// <summary>
        /// Create a 128 bit entropy
        /// </summary>
        /// <returns></returns>
        private static byte[] Generate128BitsOfRandomEntropy()
        {
            // Salt and IV must be unpredictable, hence the cryptographic random source.
            var randomBytes = new byte[16]; // 16 Bytes will give us 128 bits.
            new RNGCryptoServiceProvider().GetBytes(randomBytes);
            return randomBytes;
        }

        /// <summary>
        /// Verify the digital signature
        /// </summary>
        /// <param name="text">Text to be verified</param>
        /// <param name="signature">original signature</param>
        /// <param name="certificate">public certificate</param>
        /// <returns></returns>
        public bool VerifySignedData(string text, byte[] signature, X509Certificate2 certificate)
        {
            // Only RSA certificates work here; any other key type fails the cast.
            RSA RSAalg = (RSA)certificate.PublicKey.Key;
            SHA256 SHhash = SHA256.Create();
            // The text is encoded as UTF-16 and hashed here, and VerifyData hashes again. The
            // signer must therefore have signed the SHA-256 digest of those bytes with SHA-256 RSA
            // PKCS#1 v1.5, not the text itself.
            byte[] SignerText = new UnicodeEncoding().GetBytes(text);
            byte[] hash = SHhash.ComputeHash(SignerText);

            return RSAalg.VerifyData(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

    }
}
