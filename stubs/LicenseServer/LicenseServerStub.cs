// Stand-in for the licence server (LMS/DMZ) that Torrelia.License calls; the real one cannot be
// had. It always refuses: every request, activation, licence and reset call is turned down in the
// form the client reads as a refusal, so no licence can be had through it. GET / answers 200, and
// its Date header serves as the time source (TORRELIA_TIME_URL).
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseServer
{
    public static class LicenseServerStub
    {
        /// <summary>
        /// Starts listening on prefix (such as http://127.0.0.1:5080/) and answers in the background.
        /// </summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => answer(context));
                }
            });
            return listener;
        }

        private static void answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string body = "{}";
            int status = (int)HttpStatusCode.Forbidden;
            if (path == "/")
            {
                status = (int)HttpStatusCode.OK;
            }
            else if (path.StartsWith("/License/", StringComparison.OrdinalIgnoreCase))
            {
                // License/Get and License/Reset answer a quoted token; NoLicense is a refusal.
                status = (int)HttpStatusCode.OK;
                body = "\"NoLicense\"";
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            Start(prefix);
            Console.WriteLine($"Licence server stand-in (always refuses) on {prefix}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
