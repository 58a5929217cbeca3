using System;

namespace Torrelia.License.SDK.Handlers
{
    internal static class UrlHandler
    {
        /// <summary>
        /// True for an absolute http or https address.
        /// </summary>
        public static bool IsValidUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
