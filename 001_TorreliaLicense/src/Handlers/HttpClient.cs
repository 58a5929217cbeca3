/*
 * Client for the license server. It builds each endpoint URL from LmsDMZUrl, checks it with
 * UrlHandler.IsValidUrl, and then sends it. SendRequest, StoreLicense and GetLicense are async and
 * go through PostAsync or GetAsync, which use Json.NET and create a new System.Net.Http.HttpClient
 * for every call. GetOnlineLicense and ResetOnlineLicense post an empty body through WebClient,
 * strip the first and last characters of the reply, and return the string DMZConnectionError
 * instead of throwing. GetOnlineLicense also records ping times and failed-attempt counts on the
 * caller's UsageInformation.
 */
using Torrelia.License.Enums;
using Torrelia.License.Interfaces;
using Torrelia.License.Models;
using Torrelia.License.Models.LMS_DMZ;
using Torrelia.License.SDK.Handlers;
using Torrelia.License.SDK.Models.LMS_DMZ;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Torrelia.License.Handlers
{
    internal sealed class HttpClient : IHTTPClient
    {
        public string LmsDMZUrl { get; }
        private const string MEDIA_TYPE = "application/json";

        /// <summary>
        /// Holds methods to log generic messages
        /// </summary>
        private readonly Action<string> _logDebug;

        /// <summary>
        /// Holds methods to log error messages
        /// </summary>
        private readonly Action<string> _logError;

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpClient"/> class.
        /// </summary>
        /// <param name="lmsDMZURL"></param>
        /// <param name="logD"></param>
        /// <param name="logE"></param>
        public HttpClient(string lmsDMZURL = "", Action<string> logD = null, Action<string> logE = null)
        {
            // A null or empty argument falls back to the built-in address. Any other value is used
            // as given, so a trailing slash produces a double slash once paths such as /requests
            // are appended.
            this.LmsDMZUrl = string.IsNullOrEmpty(lmsDMZURL) ? "https://license-server.example" : lmsDMZURL;
            this._logDebug = logD;
            this._logError = logE;
        }

        public async Task<IResponse> SendRequest(string request, string productID)
        {
            var create = new CreateRequestDTO
            {
                EncryptDetails = request,
                ProductId = productID,
            };

            string url = this.LmsDMZUrl + "/requests";

            if (UrlHandler.IsValidUrl(url))
            {
                return await this.PostAsync(url, create);
            }
            // An invalid URL throws here instead of returning a failed response.
            throw new InvalidOperationException($"Invalid Url {url}");
        }

        public async Task<IResponse> StoreLicense(string hash, LicenseStatus licenseStatus)
        {
            var license = new LicenseDTO()
            {
                customerHash = hash,
                licenseStatus = licenseStatus,
            };

            string url = this.LmsDMZUrl + "/licenses";

            if (UrlHandler.IsValidUrl(url))
            {
                // The POST goes to /api/licenses under the base URL, while the string in url is
                // used only for the validity check and the error message.
                return await this.PostAsync(this.LmsDMZUrl + "/api/licenses", license);
            }
            throw new InvalidOperationException($"Invalid Url {url}");
        }

        public async Task<IResponse> GetLicense(string hash)
        {
            string url = this.LmsDMZUrl + "/api/licenses/" + hash;
            if (UrlHandler.IsValidUrl(url))
            {
                // The reply is parsed as LicenseStatusResponse. The hash is appended as the last
                // path segment without escaping.
                return await this.GetAsync(url, typeof(SDK.Models.LMS_DMZ.LicenseStatusResponse));
            }

            throw new InvalidOperationException($"Invalid Url {url}");
        }



        public string GetOnlineLicense(string productId, string licenseId, string userMachineDataHashes, ref UsageInformation license, DateTime timeNow)
        {
            string contentResponse;
            // Values are joined as given, with no URL encoding, so characters such as & or spaces
            // inside them change the query.
            string url = this.LmsDMZUrl + "/License/Get?ProductID=" + productId + "&LicenseID=" + licenseId + "&UserData=" + userMachineDataHashes;

            if (UrlHandler.IsValidUrl(url))
            {
                try
                {
#pragma warning disable SYSLIB0014 // Type or member is obsolete
                    WebClient client = new WebClient();
#pragma warning restore SYSLIB0014 // Type or member is obsolete

                    client.Headers.Add("content-type", MEDIA_TYPE);
                    string serverResponse = Encoding.ASCII.GetString(client.UploadData(url, "POST", Encoding.Default.GetBytes("")));
                    // Drops the first and last characters, so the seven-character reply "abcde" in
                    // quotes becomes abcde. A reply shorter than two characters makes Substring
                    // throw inside the try, and it is handled as a connection error.
                    contentResponse = serverResponse.Substring(1, serverResponse.Length - 2);
                }
                catch (Exception webException)
                {
                    // On failure only LastPing and the attempt count change, and LastActiveLicense
                    // keeps the last success time. Nothing is recorded when license or its
                    // WebLicenseUses is null.
                    if (license != null)
                    {
                        if (license.WebLicenseUses != null)
                        {
                            license.WebLicenseUses.LastPing = timeNow;
                            license.WebLicenseUses.NumberOfAttempts++;
                        }
                    }
                    _logError.Invoke($"DMZ connection error: {webException}");
                    return "DMZConnectionError";
                }
                if (license != null)
                {
                    if (license.WebLicenseUses != null)
                    {
                        // On success both timestamps take the caller-supplied timeNow, and the
                        // failure count restarts at zero.
                        license.WebLicenseUses.LastActiveLicense = timeNow;
                        license.WebLicenseUses.LastPing = timeNow;
                        license.WebLicenseUses.NumberOfAttempts = 0;
                    }
                }
                return contentResponse;
            }
            else
            {
                // An invalid URL returns the same DMZConnectionError string but leaves the usage
                // counters untouched.
                _logError.Invoke($"DMZ URL is not valid: {this.LmsDMZUrl}");
                return "DMZConnectionError";
            }
           
           

        }

        /// <summary>
        /// Follows the same pattern as GetOnlineLicense on /License/Reset, but the URL is not
        /// validated and failures are neither logged nor counted.
        /// </summary>
        public string ResetOnlineLicense(string productId, string licenseId, string userMachineDataHashes)
        {
            string result;
            try
            {
#pragma warning disable SYSLIB0014 // Type or member is obsolete
                WebClient client = new WebClient();
#pragma warning restore SYSLIB0014 // Type or member is obsolete
                client.Headers.Add("content-type", MEDIA_TYPE);
                string text = Encoding.ASCII.GetString(client.UploadData(this.LmsDMZUrl + "/License/Reset?ProductID=" + productId + "&LicenseID=" + licenseId + "&UserData=" + userMachineDataHashes, "POST", Encoding.Default.GetBytes("")));
                result = text.Substring(1, text.Length - 2);
            }
            catch (Exception)
            {
                return "DMZConnectionError";
            }
            return result;
        }


        private async Task<IResponse> PostAsync(string requestUri, IRequest request, string jwt = "")
        {
            // The full name is needed because inside this class the plain name HttpClient refers
            // to this class itself.
            using (var client = new System.Net.Http.HttpClient())
            {
                // An empty or whitespace jwt sends no Authorization header, and every caller in
                // this class passes the default.
                if (!(string.IsNullOrWhiteSpace(jwt)))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt);
                }

                var content = new StringContent(JsonConvert.SerializeObject(request).ToString(), Encoding.UTF8, MEDIA_TYPE);

                HttpResponseMessage serverResponse = await client.PostAsync(requestUri, content);
                // Any status other than exactly 200 throws, including other 2xx codes such as 201.
                // The message carries the URL, the request JSON, the status and the response body.
                if (serverResponse.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    var resp = await serverResponse.Content.ReadAsStringAsync();

                    throw new InvalidOperationException($"POST - url = {requestUri} , request body = " +
                        $"{JsonConvert.SerializeObject(request)} " +
                        $", HTTP STATUS-CODE - {serverResponse.StatusCode} ,response = {resp} ");
                }

                // Only the status code is returned, and the body of an OK response is never read.
                return new HttpResponse()
                {
                    HttpStatusCode = serverResponse.StatusCode
                };
            }
        }

        private async Task<IResponse> GetAsync(string requestUri, Type responseType, string jwt = "")
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                if (!(string.IsNullOrWhiteSpace(jwt)))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt);
                }

                HttpResponseMessage serverResponse = await client.GetAsync(requestUri);
                string json = await serverResponse.Content.ReadAsStringAsync();

                // The status code is not checked. Whatever body arrives is deserialized, and as
                // yields null when the result does not implement IResponse.
                return JsonConvert.DeserializeObject(json, responseType) as IResponse;
            }
        }

    }
}
