// Stand-in for CommunityToolkit.Common, which is not served: GetResultOrDefault, the one member
// the program uses.
using System.Threading.Tasks;

namespace CommunityToolkit.Common
{
    public static class TaskExtensions
    {
        /// <summary>
        /// The result of a task that completed successfully, else null (also for a task with no
        /// result).
        /// </summary>
        public static object GetResultOrDefault(this Task task)
        {
            return task.IsCompletedSuccessfully ? task.GetType().GetProperty("Result")?.GetValue(task) : null;
        }
    }
}
