/*
 * Produces a machine-identity string from the physical address of the first network interface that
 * is both Ethernet and up. Wireless or down interfaces are skipped. No match, or any exception,
 * gives an empty string, and exceptions are also logged with their stack trace.
 */
using Torrelia.License.Interfaces;
using Torrelia.License.SDK.Interfaces;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace Torrelia.License.Models.MachinesCriteria
{
    internal class MacAddressUniqueID : IMachineCriteria, IReflection
    {
        private Action<string> _logE;

        public MacAddressUniqueID(Action<string> logE)
        {
            _logE = logE;
        }

        public string Get()
        {
            StringBuilder result = new StringBuilder(string.Empty);
            try
            {
                // GetPhysicalAddress().ToString() yields uppercase hex digits without separators,
                // which are wrapped as MAC_ADDRESS[...].
                var macAddress = NetworkInterface.GetAllNetworkInterfaces().Where(x => x.NetworkInterfaceType == NetworkInterfaceType.Ethernet && x.OperationalStatus == OperationalStatus.Up)?.FirstOrDefault()?.GetPhysicalAddress().ToString();
                if (!string.IsNullOrEmpty(macAddress))
                {
                    result.Append("MAC_ADDRESS[").Append(macAddress).Append("]");
                    return result.ToString();
                }
                else
                {
                    return result.ToString();
                }
            }
            catch (Exception ex)
            {
                _logE($"Torrelia.License | MacAddressUniqueID | Error --- {ex.Message}\n{ex.StackTrace}");
                return result.ToString();
            }

        }
    }
}
