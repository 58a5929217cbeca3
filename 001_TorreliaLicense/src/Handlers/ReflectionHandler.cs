using System;
using System.Collections.Generic;
using System.Linq;

namespace Torrelia.License.Handlers
{
    /// <summary>
    /// Creates one of every concrete type of this library that implements T, through its
    /// (Action&lt;string&gt; logError) constructor.
    /// </summary>
    internal static class ReflectionHandler<T>
    {
        public static IEnumerable<T> GetModels(Action<string> logError)
        {
            return typeof(T).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t))
                .Select(t => (T)Activator.CreateInstance(t, logError))
                .ToList();
        }
    }
}
