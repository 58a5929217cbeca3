/*
 * Starts the WPF application under the he-IL culture, raises the thread-pool minimum, and then
 * checks whether this launch should go ahead before it wires up logging and assembly resolution. A
 * named mutex tied to the Windows user name stops a second copy for that user. CountInstances then
 * asks for confirmation before running alongside other matching processes in the same session. The
 * AppDomain and dispatcher handlers are attached only after both checks pass, and the process-exit
 * handler releases the mutex.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace RealEstatePOS
{

    public partial class App : Application
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(App));
        /// <summary>
        /// Kept for the life of the process so the named mutex stays owned; it is disposed in
        /// CurrentDomain_ProcessExit.
        /// </summary>
        private Mutex m_singleAppMutex = null;

        public static int CountInstances()
        {
            var processes = Process.GetProcesses();
            var currentSessionID = Process.GetCurrentProcess().SessionId;
            // The current process matches its own filter, so a result of 1 means it runs alone and
            // 2 or more means another copy is open in this session.
            return processes.Count(a => a.SessionId.Equals(currentSessionID) && a.ProcessName.ToLower().Contains("realestatepos"));
        }





        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("he-IL");
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("he-IL");

            ThreadPool.SetMinThreads(64, 64);

            string username = System.Security.Principal.WindowsIdentity.GetCurrent().Name.Split('\\').Last();
            m_singleAppMutex = new Mutex(true, "real_estate_pos_" + username, out var firstInstance);


            // The creating process already owns the mutex, so this wait succeeds at once for it;
            // if another process holds it, the wait times out after 100 ms and this launch shuts
            // down.
            if (!m_singleAppMutex.WaitOne(100))
            {
                MessageBox.Show("האפליקציה פתוחה");
                Application.Current.Shutdown();
                return;
            }

            var numOfInstances = CountInstances();
            if (numOfInstances > 1 && MessageBox.Show("Application is already running. Are you sure you want to start another instance?", "", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                Dispatcher.InvokeShutdown();
                return;
            }


            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;


            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Only logs; e.Handled is left unset, so WPF still treats the exception as unhandled.
            log.Error(e);
        }

        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            try
            {
                m_singleAppMutex?.Dispose();
            }
            catch (Exception ex)
            {
                log.Error("", ex);
            }


            log.Info("Closing process...");
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (!args.Name.Contains("itext")) return null;
            // Names containing PublicKeyToken=null load the unsigned DLL, and any other itext name
            // loads the strong-named one, both from the Lib folder beside the executing assembly;
            // a missing file returns null.
            string name = args.Name.Contains("PublicKeyToken=null") ? "itextsharp-4.1.6.dll" : "itextsharp-4.1.6-strong.dll";
            string startupPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Path.Combine(startupPath, "Lib", name);
            if (!File.Exists(path)) return null;
            return Assembly.LoadFrom(path);
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            log.Error($"Unhandled Exception", (Exception)e.ExceptionObject);
        }


    }
}
