/*
 * Reads VolumeSerialNumber of the logical disk C: through WMI and returns it as USER_SID[...]. A
 * null property value appends nothing, giving "USER_SID[]". Exceptions, such as when C: cannot be
 * queried, are logged and give an empty string.
 */
using Torrelia.License.Interfaces;
using Torrelia.License.SDK.Interfaces;
using System;
using System.Management;
using System.Text;

namespace Torrelia.License.Models.MachinesCriteria
{
    internal class UserSidUniqueID : IMachineCriteria, IReflection
    {
        private Action<string> _logE;

        public UserSidUniqueID(Action<string> logE)
        {
            _logE = logE;
        }

        public string Get()
        {
            try
            {
                StringBuilder result = new StringBuilder();
                ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"c:\"");
                disk.Get();
                return result.Append("USER_SID[").Append(disk["VolumeSerialNumber"]).Append("]").ToString();

            }
            catch (Exception ex)
            {
                _logE($"Torrelia.License | UserSidUniqueID | Error --- {ex.Message}\n{ex.StackTrace}");
                return string.Empty;
            }
        }
    }
}
