/*
 * Reads processorID from the first win32_processor instance through WMI and returns it as
 * PROCESSOR_ID[...]. Outer failures are logged and give an empty string.
 */
using Torrelia.License.Interfaces;
using Torrelia.License.SDK.Interfaces;
using System;
using System.Management;

namespace Torrelia.License.Models.MachinesCriteria
{
    internal class ProcessorUniqueID : IMachineCriteria, IReflection
    {
        private Action<string> _logE;

        public ProcessorUniqueID(Action<string> logE)
        {
            _logE = logE;
        }

        public string Get()
        {
            try
            {
                ManagementObjectCollection mbsList = new ManagementClass("win32_processor").GetInstances();
                string serialNumber = string.Empty;
                foreach (ManagementObject mo in mbsList)
                {
                    try
                    {

                        // The trailing comma stays in the result: "ABC" becomes
                        // "PROCESSOR_ID[ABC,]". A missing or null value makes this line throw, and
                        // the method returns empty without logging.
                        serialNumber += mo.Properties["processorID"].Value.ToString() + ",";
                        break;
                    }
                    catch (Exception)
                    {
                        return string.Empty;
                    }
                }
                if (string.IsNullOrEmpty(serialNumber))
                {
                    return string.Empty;
                }
                else
                {
                    return "PROCESSOR_ID[" + serialNumber + "]";
                }
            }
            catch (Exception ex)
            {
                _logE($"Torrelia.License | ProcessorUniqueID | Error --- {ex.Message}\n{ex.StackTrace}");
                return string.Empty;
            }

        }
    }
}
