/*
 * Reads SerialNumber from the first instance of the WMI class win32_processor and returns it as
 * MOTHERBOARD_ID[...]. The loop stops after the first instance. Other failures in the outer block
 * are logged, and an empty string is returned.
 */
using Torrelia.License.Interfaces;
using Torrelia.License.SDK.Interfaces;
using System;
using System.Management;

namespace Torrelia.License.Models.MachinesCriteria
{
    internal class MotherboardUniqueID : IMachineCriteria, IReflection
    {
        private Action<string> _logE;

        public MotherboardUniqueID(Action<string> logE)
        {
            _logE = logE;
        }

        public string Get()
        {
            try
            {
                ManagementObjectCollection mbsList = null;
                string serialNumber = string.Empty;
                mbsList = new ManagementClass("win32_processor").GetInstances();
                if (mbsList != null)
                {
                    foreach (ManagementObject mo in mbsList)
                    {
                        try
                        {
                            // A comma is always appended, so a value of "X" gives
                            // "MOTHERBOARD_ID[X,]" and an empty value gives "MOTHERBOARD_ID[,]". A
                            // null value throws here and returns empty without logging.
                            serialNumber += mo.Properties["SerialNumber"].Value.ToString() + ",";
                            break;
                        }
                        catch
                        {
                            return string.Empty;
                        }
                    }
                    // Only true when the collection had no instances, because any read value adds
                    // at least a comma.
                    if (serialNumber == string.Empty)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return "MOTHERBOARD_ID[" + serialNumber + "]";
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                _logE($"Torrelia.License | MotherboardUniqueID | Error --- {ex.Message}\n{ex.StackTrace}");
                return string.Empty;
            }

        }
    }
}
