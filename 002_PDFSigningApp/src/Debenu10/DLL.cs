/*
 * Collects instance IDs passed to RegisterForShutdown in one private list.
 */
namespace Debenu10
{

    partial class DLL
    {
        private readonly System.Collections.Generic.List<int> shutDownList = new System.Collections.Generic.List<int>();
        public void RegisterForShutdown(int instanceID)
        {
            // Duplicate IDs are appended again rather than rejected.
            shutDownList.Add(instanceID);
        }
    }
}
