using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace RealEstatePOS.Tests
{
    /// <summary>
    /// The stand-ins the tests talk to, started once on 127.0.0.1; the time source is pointed at
    /// the licence server stand-in. The tests' folders are removed when the run ends.
    /// </summary>
    public static class LocalServers
    {
        public static readonly string LicenseServerUrl;
        private static readonly string Folders = Path.Combine(Path.GetTempPath(), "repos-tests-" + Guid.NewGuid().ToString("N"));

        static LocalServers()
        {
            // As the program does at its start: the tests block on calls that the stand-ins in
            // this process answer on pool threads.
            System.Threading.ThreadPool.SetMinThreads(64, 64);
            LicenseServerUrl = $"http://127.0.0.1:{FreePort()}";
            LicenseServer.LicenseServerStub.Start(LicenseServerUrl + "/");
            Environment.SetEnvironmentVariable("TORRELIA_TIME_URL", LicenseServerUrl + "/");
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                if (Directory.Exists(Folders))
                    Directory.Delete(Folders, true);
            };
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Folders, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
