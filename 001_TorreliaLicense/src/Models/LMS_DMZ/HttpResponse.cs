/*
 * Response that carries only an HTTP status code; Manager.Init reads it.
 */
using Torrelia.License.Interfaces;
using System.Net;

namespace Torrelia.License.Models.LMS_DMZ
{
    internal class HttpResponse : IResponse
    {
        internal HttpStatusCode HttpStatusCode { get; set; }
    }
}
