/*
 * Returns the machine name wrapped as MACHINE_NAME[...]; if reading it throws, the error and stack
 * trace are logged and an empty string is returned.
 */
using Torrelia.License.Interfaces;
using Torrelia.License.SDK.Interfaces;
using System;

namespace Torrelia.License.Models.MachinesCriteria
{
    internal class MachineNameUniqueID : IMachineCriteria, IReflection
    {
        private Action<string> _logE;

        public MachineNameUniqueID(Action<string> logE)
        {
            _logE = logE;
        }

        public string Get()
        {
            try
            {
                return "MACHINE_NAME[" + Environment.MachineName + "]";
            }
            catch (Exception ex)
            {

                _logE($"Torrelia.License | MachineNameUniqueID | Error --- {ex.Message}\n{ex.StackTrace}");
                return string.Empty;
            }
        }
    }
}
