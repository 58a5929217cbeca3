using System.IO;

namespace Torrelia.License.SDK.Properties
{
    /// <summary>
    /// The library's embedded resources. cert.pfx (beside this file) stands in for the maker's
    /// licence certificate, which cannot be had: a PKCS#12 file (password 123456) that holds a
    /// self-signed certificate only. Its private key was thrown away when it was made, so no licence
    /// can ever be signed for it and the signature check stays in force.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] cert
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("Torrelia.License.SDK.Properties.cert.pfx"))
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
    }
}
