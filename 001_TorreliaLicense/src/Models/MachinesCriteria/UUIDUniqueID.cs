/*
 * Produces a machine identifier from the output of "wmic csproduct get UUID", run through a hidden
 * cmd.exe. Get is the entry point: any exception is logged with its stack trace and turned into an
 * empty string. The process is built by CreateProcess, started and awaited by GetUUIDCMDProcess,
 * and its redirected output is stripped down to the value.
 */
using Torrelia.License.Interfaces;
using Torrelia.License.SDK.Interfaces;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Torrelia.License.Models.MachinesCriteria
{
    internal class UUIDUniqueID : IMachineCriteria, IReflection
    {
        private Action<string> _logE;

        public UUIDUniqueID(Action<string> logE)
        {
            _logE = logE;
        }

        public string Get()
        {
            try
            {
                return GetUUIDCMDProcess();
            }
            catch (Exception ex)
            {
                _logE($"Torrelia.License | UUIDUniqueID | Error --- {ex.Message}\n{ex.StackTrace}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Waits for the process to exit and then reads all of standard output. The removals strip
        /// the header word "UUID" wherever it appears, plus CR, LF and spaces. An output of "UUID
        /// \r\r\nAB-12 \r\r\n" becomes "UUID[AB-12]". Empty output still yields "UUID[]", not an
        /// empty string.
        /// </summary>
        private string GetUUIDCMDProcess()
        {
            Process proc = CreateProcess("CMD.exe", "/C wmic csproduct get UUID");
            proc.Start();
            proc.WaitForExit();
            var uuidStr = proc.StandardOutput.ReadToEnd();
            string result = uuidStr.Replace("UUID", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty);
            return "UUID[" + result + "]";
        }

        #region GetUUID

        private string GetUUID()
        {
            byte[] rawTableBuffer = null;
            string uuid = string.Empty;
            int RawSize = NativeMethods.GetSystemFirmwareTable(Provider.RSMB, 0, rawTableBuffer, 0);
            if (RawSize > 0)
            {
                rawTableBuffer = new byte[RawSize];
                RawSize = NativeMethods.GetSystemFirmwareTable(Provider.RSMB, 0, rawTableBuffer, RawSize);
                RawSMBIOSData table = new RawSMBIOSData();
                IntPtr tableHandle = Marshal.AllocHGlobal(RawSize);
                Marshal.Copy(rawTableBuffer, 0, tableHandle, RawSize);
                Marshal.PtrToStructure(tableHandle, table);
                int Index = 0;
                IntPtr SMBIOStableData = Marshal.AllocHGlobal(table.Length);
                Marshal.Copy(rawTableBuffer, RawSize - table.Length, SMBIOStableData, table.Length);
                for (int i = 0; i < table.Length; i++)
                {
                    Dmi_Header dmiData = new Dmi_Header();
                    Marshal.PtrToStructure(SMBIOStableData, dmiData);
                    if (dmiData.type == 1)
                    {
                        byte[] rawUUID = new byte[16];
                        Marshal.Copy(IntPtr.Add(SMBIOStableData, 0x08), rawUUID, 0, rawUUID.Length);
                        uuid = dmi_system_uuid(rawUUID, (short)(table.SMBIOSMajorVersion * 256 + table.SMBIOSMinorVersion));
                    }
                    else
                    {
                        Index += dmiData.length;
                        SMBIOStableData = new IntPtr(SMBIOStableData.ToInt64() + Index);

                        while (Marshal.ReadInt16(SMBIOStableData) != 0)
                        {
                            SMBIOStableData = IntPtr.Add(SMBIOStableData, 1);
                        }

                        SMBIOStableData = IntPtr.Add(SMBIOStableData, 2);
                    }
                }
            }
            return uuid;
        }

        private string dmi_system_uuid(byte[] p, short ver)
        {
            if (ver >= 0x0206)
            {
                return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}-{4:X2}{5:X2}-{6:X2}{7:X2}-{8:X2}{9:X2}-{10:X2}{11:X2}{12:X2}{13:X2}{14:X2}{15:X2}", p[3], p[2], p[1], p[0], p[5], p[4], p[7], p[6], p[8], p[9], p[10], p[11], p[12], p[13], p[14], p[15]);
            }
            return string.Format("-{0:X2}{1:X2}{2:X2}{3:X2}-{4:X2}{5:X2}-{6:X2}{7:X2}-{8:X2}{9:X2}-{10:X2}{11:X2}{12:X2}{13:X2}{14:X2}{15:X2}", p[0], p[1], p[2], p[3], p[4], p[5], p[6], p[7], p[8], p[9], p[10], p[11], p[12], p[13], p[14], p[15]);
        }

        public enum Provider
        {
            ACPI = 0x41435049,
            FIRM = 0x4649524D,
            RSMB = 0x52534D42
        }

        public class NativeMethods
        {
            private const string KERNEL = "kernel32.dll";

            [DllImport(KERNEL, SetLastError = true, EntryPoint = "EnumSystemFirmwareTables")]
            public static extern int EnumSystemFirmwareTables(Provider firmwareTableProviderSignature, IntPtr firmwareTableBuffer, int bufferSize);

            [DllImport(KERNEL, SetLastError = true, EntryPoint = "GetSystemFirmwareTable")]
            public static extern int GetSystemFirmwareTable(Provider firmwareTableProviderSignature, int firmwareTableID, byte[] firmwareTableBuffer, int bufferSize);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class RawSMBIOSData
        {
            public byte Used20CallingMethod;

            public byte SMBIOSMajorVersion;

            public byte SMBIOSMinorVersion;

            public byte DmiRevision;

            public int Length;

            public IntPtr SMBIOSTableData;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        private class Dmi_Header
        {
            public byte type;

            public byte length;

            public ushort handle;
        }

        #endregion GetUUID

        /// <summary>
        /// Returns an unstarted process; the caller must call Start. A file name containing "cmd"
        /// in any letter case gets CreateNoWindow; other names get a hidden window style.
        /// </summary>
        private Process CreateProcess(string fileName, string args)
        {
            Process proc = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            if (fileName.ToLower().Contains("cmd"))
            {
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
            }
            else
            {
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            }
            startInfo.FileName = fileName;
            startInfo.Arguments = args;
            proc.StartInfo = startInfo;
            // Set for every file name after the branch, because .NET requires UseShellExecute
            // false when standard output is redirected.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            return proc;
        }
    }
}
