/*
 * Records instance IDs for shutdown by appending each to a list.
 */
using System.Collections.Generic;
using System.Security;

namespace DebenuPDFLibraryDLL1711
{
    internal partial class DLL
    {
        List<int> shutDownList;

        public void RegisterForShutdown(int instanceID)
        {
            // Duplicates are kept, so registering an ID twice stores it twice.
            shutDownList.Add(instanceID);
        }
    }
}
