using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace RealEstatePOS.Tests
{
    /// <summary>
    /// The stand-ins the tests talk to, started once on 127.0.0.1 before the first test; the time
    /// source is pointed at the licence server stand-in. The run's temporary files and folders are
    /// kept under one root (TMPDIR), removed when the run ends.
    /// </summary>
    public static class LocalServers
    {
        public static readonly string LicenseServerUrl;
        private static readonly string Folders = Path.Combine(Path.GetTempPath(), "repos-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Start() => RuntimeHelpers.RunClassConstructor(typeof(LocalServers).TypeHandle);

        static LocalServers()
        {
            Directory.CreateDirectory(Folders);
            Environment.SetEnvironmentVariable("TMPDIR", Folders);
            // As the program does at its start: the tests block on calls that the stand-ins in
            // this process answer on pool threads.
            ThreadPool.SetMinThreads(64, 64);
            LicenseServerUrl = $"http://127.0.0.1:{FreePort()}";
            LicenseServer.LicenseServerStub.Start(LicenseServerUrl + "/");
            Environment.SetEnvironmentVariable("TORRELIA_TIME_URL", LicenseServerUrl + "/");
            // Work still under way at the end may write into the root while it is removed: it is
            // removed again until it is gone.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                for (int i = 0; i < 50 && Directory.Exists(Folders); i++)
                {
                    try { Directory.Delete(Folders, true); }
                    catch (IOException) { Thread.Sleep(100); }
                }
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
