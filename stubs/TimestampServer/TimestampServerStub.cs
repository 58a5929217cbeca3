// Stand-in for the RFC 3161 timestamp server (TSA) that the lawyer's signature asks for a token;
// the real one is an outside host. It listens on 127.0.0.1 and answers each
// application/timestamp-query with a real timestamp token, signed (SHA-256 with RSA) by a TSA
// certificate it makes when it starts (Certificate), whose key never leaves the process.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TimestampServer
{
    public class TimestampServerStub
    {
        private const string Policy = "1.3.6.1.4.1.99999.1";
        private readonly HttpListener listener = new HttpListener();
        private readonly AsymmetricCipherKeyPair key;
        private long serial;

        public X509Certificate Certificate { get; }

        public TimestampServerStub(int port)
        {
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            key = keys.GenerateKeyPair();
            var generator = new X509V3CertificateGenerator();
            var name = new X509Name("CN=Timestamp stand-in");
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(key.Public);
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            // Self-signed and made anew by each instance, so its tokens check only against that
            // instance's Certificate, whereas a public TSA's certificate chains to an issuing
            // authority.
            Certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private));

            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    Answer(context);
                }
            });
        }

        public void Stop() => listener.Close();

        private void Answer(HttpListenerContext context)
        {
            try
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var request = new TimeStampRequest(body.ToArray());
                var tokens = new TimeStampTokenGenerator(key.Private, Certificate, TspAlgorithms.Sha256, Policy);
                tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { Certificate }));
                var response = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed)
                    .Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow);
                var bytes = response.GetEncoded();
                context.Response.ContentType = "application/timestamp-reply";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                context.Response.StatusCode = 400;
            }
            context.Response.Close();
        }

        /// <summary>dotnet run -- [port]: listens on 127.0.0.1 (8318 by default).</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8318;
            new TimestampServerStub(port);
            Console.WriteLine($"Timestamp stand-in on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
