/*
 * Kernel32 P/Invoke declarations that let a process create a console, release its console, or
 * attach to another process's console.
 */
using System;
using System.Runtime.InteropServices;

namespace PDFSigningApp.Classes
{
    class NativeConsoleMethods
    {
        /// <summary>
        /// Passing -1 to AttachConsole attaches to the parent process's console.
        /// </summary>
        internal const Int32 ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll", EntryPoint = "AllocConsole", SetLastError = true)]
        internal static extern Int32 AllocConsole();

        [DllImport("kernel32.dll", EntryPoint = "FreeConsole", SetLastError = true)]
        internal static extern Int32 FreeConsole();

        [DllImport("kernel32.dll")]
        internal static extern Boolean AttachConsole(Int32 dwProcessId);
    }
}
