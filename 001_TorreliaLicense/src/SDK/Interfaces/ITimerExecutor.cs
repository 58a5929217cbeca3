/*
 * Controls execution through Start and Stop and exposes the underlying System.Timers.Timer.
 */
using System.Timers;

namespace Torrelia.License.SDK.Interfaces
{
    internal interface ITimerExecutor
    {
        Timer Timer { get; }

        void Start();

        void Stop();
    }
}
