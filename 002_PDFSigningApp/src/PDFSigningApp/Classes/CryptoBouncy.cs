/*
 * Builds X.509 certificate chains for signing certificates and remembers how much space to reserve
 * for a signature. GetCertificateChain loads the current user's intermediate and root store
 * certificates into s_cachedCerts. It then climbs from the given certificate to a parent whose
 * subject equals the current issuer (AreSubjectsEqual) and whose key identifiers agree
 * (IsRealParent), and caches the result by thumbprint in s_cachedChains. GetSigSize and SetSigSize
 * share s_cachedSizes, keyed by certificate thumbprint, TSA flag and hash algorithm type name.
 * Until a size is recorded, GetSigSize returns DEFAULT_SIG_SIZE.
 */
using iTextSharp.text.pdf;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PDFSigningApp.Classes
{
    class CryptoBouncy
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Size returned by GetSigSize when no entry matches the certificate, TSA flag and hash
        /// algorithm.
        /// </summary>
        internal const int DEFAULT_SIG_SIZE = 25000;
        /// <summary>
        /// Added to every size SetSigSize stores, so a measured 8000 is cached as 9000.
        /// </summary>
        internal const int SIG_MARGIN_SIZE = 1000;

        /// <summary>
        /// Extension OIDs for the authority key identifier (read from the child) and the subject
        /// key identifier (read from the parent) in IsRealParent.
        /// </summary>
        private const string AUTHORITY_KEY_ID = "2.5.29.35";
        private const string SUBJECT_KEY_ID = "2.5.29.14";

        public CryptoBouncy()
        {
        }

        /// <summary>
        /// One s_cachedSizes entry: Cert's thumbprint, Tsa and HashAlg form the lookup key, and
        /// Size is the stored value.
        /// </summary>
        internal class SignatureAttributes
        {
            internal bool Tsa { get; set; }
            internal X509Certificate2 Cert { get; set; }
            internal string HashAlg { get; set; }
            internal int Size { get; set; }
        }

        /// <summary>
        /// Static pool of store certificates converted to BouncyCastle form. It is searched for
        /// parents, and its Add calls run under a lock.
        /// </summary>
        internal static List<Org.BouncyCastle.X509.X509Certificate> s_cachedCerts = new List<Org.BouncyCastle.X509.X509Certificate>();
        /// <summary>
        /// Chains keyed by the thumbprint of the certificate the walk started from; self-issued
        /// certificates are returned before this cache is used.
        /// </summary>
        internal static Dictionary<string, List<Org.BouncyCastle.X509.X509Certificate>> s_cachedChains = new Dictionary<string, List<Org.BouncyCastle.X509.X509Certificate>>();
        internal static List<SignatureAttributes> s_cachedSizes = new List<SignatureAttributes>();


        /// <summary>
        /// Names match when both hold the same set of attribute OIDs and, for each OID, the same
        /// values in the same order by string form. Any exception while reading values yields
        /// false.
        /// </summary>
        private static bool AreSubjectsEqual(Org.BouncyCastle.Asn1.X509.X509Name source, Org.BouncyCastle.Asn1.X509.X509Name dest)
        {
            var sOids = source.GetOidList();
            var dOids = dest.GetOidList();

            //1. First validate count
            if (sOids.Count != dOids.Count)
                return false;

            //2. Check each OID and value is matching
            foreach (Org.BouncyCastle.Asn1.DerObjectIdentifier oid in sOids)
            {
                if (!dOids.Contains(oid))
                    return false;
            }

            //3. Double check to be rell sure all are matching
            foreach (Org.BouncyCastle.Asn1.DerObjectIdentifier dOid in dOids)
            {
                // The reverse containment check runs after the count check, so both names must
                // hold exactly the same OIDs.
                if (!sOids.Contains(dOid))
                    return false;
            }

            //4. Match Values
            foreach (Org.BouncyCastle.Asn1.DerObjectIdentifier oid in sOids)
            {
                try
                {
                    var sValues = source.GetValueList(oid);
                    var dValues = dest.GetValueList(oid);

                    //5. Of course count for each OID should also match
                    if (sValues.Count != dValues.Count)
                        return false;

                    // Values are compared by position, so a name with two OU values in swapped
                    // order counts as different.
                    for (int i = 0; i < sValues.Count; i++)
                    {
                        string sV = sValues[i].ToString();
                        string dV = dValues[i].ToString();

                        //6. OID:Value match.
                        if (!sV.Equals(dV))
                            return false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The parent is accepted when the child's formatted authority key identifier text contains
        /// the parent's formatted subject key identifier. If either extension is absent, the name
        /// match alone decides.
        /// </summary>
        private static bool IsRealParent(Org.BouncyCastle.X509.X509Certificate child, Org.BouncyCastle.X509.X509Certificate parent)
        {
            var child509Cert = new X509Certificate2(child.GetEncoded());
            var parrent509Cert = new X509Certificate2(parent.GetEncoded());

            var autorithyKeyId = child509Cert.Extensions[AUTHORITY_KEY_ID];
            var subjectKeyId = parrent509Cert.Extensions[SUBJECT_KEY_ID];

            if (autorithyKeyId == null || subjectKeyId == null)
                return true; //cannot really dig into this, we are on our own

            var authKeyId = child509Cert.Extensions[AUTHORITY_KEY_ID].Format(false);
            var subjKeyId = parrent509Cert.Extensions[SUBJECT_KEY_ID].Format(false);

            if (authKeyId.Contains(subjKeyId))
                return true;

            return false;
        }

        internal static int GetSigSize(X509Certificate2 xcer, HashAlgorithm hashAlg, bool tsa, string tsaServer)
        {
            // The key uses the runtime type name of hashAlg, so two different HashAlgorithm
            // implementations of one algorithm get separate entries. The first match wins.
            var arr = s_cachedSizes.Where(a => a.Cert.Thumbprint == xcer.Thumbprint && a.Tsa == tsa && a.HashAlg == hashAlg.GetType().Name).ToArray();
            if (arr.Length == 0)
            {
                return DEFAULT_SIG_SIZE;
            }
            else
                return arr[0].Size;
        }

        internal static void SetSigSize(X509Certificate2 xcer, HashAlgorithm hashAlg, bool tsa, string tsaServer, int size)
        {
            // Updates the first matching entry in place or adds a new one, always storing size
            // plus SIG_MARGIN_SIZE.
            var arr = s_cachedSizes.Where(a => a.Cert.Thumbprint == xcer.Thumbprint && a.Tsa == tsa && a.HashAlg == hashAlg.GetType().Name).ToArray();
            if (arr.Length == 0)
            {
                s_cachedSizes.Add(new SignatureAttributes()
                {
                    Cert = xcer,
                    HashAlg = hashAlg.GetType().Name,
                    Size = size + SIG_MARGIN_SIZE,
                    Tsa = tsa
                });
            }
            else
            {
                arr[0].Size = size + SIG_MARGIN_SIZE;
            }
        }

        private static string GetThumbprint(Org.BouncyCastle.X509.X509Certificate xcer)
        {
            var chainCert509 = new X509Certificate2(xcer.GetEncoded());
            return chainCert509.Thumbprint;
        }

        internal static List<Org.BouncyCastle.X509.X509Certificate> GetCertificateChain(Org.BouncyCastle.X509.X509Certificate xcer, List<Org.BouncyCastle.X509.X509Certificate> chain)
        {
            // A certificate whose subject and issuer strings match is its own one-element chain,
            // returned without caching.
            if (xcer.SubjectDN.ToString() == xcer.IssuerDN.ToString())
                return new List<Org.BouncyCastle.X509.X509Certificate>() { xcer };

            var thumb = GetThumbprint(xcer);

            List<Org.BouncyCastle.X509.X509Certificate> chainsX;

            // A cache hit returns the stored list instance itself.
            if (s_cachedChains.TryGetValue(thumb, out chainsX))
                return chainsX;

            //Otherwise update chain
            StoreName[] storeNames = { StoreName.CertificateAuthority, StoreName.Root };

            // Reads the CurrentUser intermediate (CertificateAuthority) store, then the Root
            // store.
            foreach (var storeName in storeNames)
            {
                var store = new X509Store(storeName, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                if (store.Certificates.Count > 0)
                {
                    var xenum = store.Certificates.GetEnumerator();
                    while (xenum.MoveNext())
                    {
                        X509Certificate2 xcer509 = xenum.Current;

                        //this will be hellishly slow on installations with a lot of CAs
                        var cert = DotNetUtilities.FromX509Certificate(xcer509);
                        lock (s_cachedCerts)
                        {
                            s_cachedCerts.Add(cert);
                        }
                    }
                }
                store.Close();
            }

            // The chain starts with the leaf and each parent found is appended, giving
            // leaf-to-root order.
            chain = new List<Org.BouncyCastle.X509.X509Certificate>() { xcer };
            while (true)
            {
                // Stops once the current certificate is self-issued by the structured name
                // comparison.
                if (AreSubjectsEqual(xcer.SubjectDN, xcer.IssuerDN))
                    break;

                // Candidates are cached certificates whose subject matches the current issuer and
                // which pass the key identifier check. Only the first candidate is used.
                var t = s_cachedCerts.Where((Org.BouncyCastle.X509.X509Certificate cachedCert, int b) =>
                {
                    if (AreSubjectsEqual(cachedCert.SubjectDN, xcer.IssuerDN))
                    {
                        if (IsRealParent(xcer, cachedCert))
                            return true;
                    }
                    return false;
                }).ToArray();

                try
                {
                    if (t.Any())
                    {
                        chain.Add(t[0]);
                        xcer = t[0];
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    continue;
                }
                // With no parent found, the chain ends at the last certificate reached.
                break;
            }
            // thumb was computed from the original leaf before xcer was reassigned, so the chain
            // is cached under the starting certificate.
            s_cachedChains[thumb] = chain;

            return chain;
        }


    }
}
