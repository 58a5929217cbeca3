/*
 * Periodic licence checking. TimerFactoryHandler runs an ITimerOpertaion once immediately, then
 * starts an ITimerExecutor whose timer repeats its own callback. CheckLicenseStatusOpertaion
 * builds a fresh Manager for each run from the input's product ID, server URL and database path.
 * It validates against both the app-user and server storages, with no counters or permissions. The
 * executor repeats the Func it was given, not the operation passed to the factory, so the caller
 * must wire the two together.
 */
using System;
using System.Timers;
using Torrelia.License.Enums;
using Torrelia.License.Models.License;
using Torrelia.License.SDK.Interfaces;
using Torrelia.License.SDK.Models.OnlineLicense;

namespace Torrelia.License.SDK.Handlers
{
    /// <summary>
    /// Runs an operation every interval milliseconds.
    /// </summary>
    internal class TimerCheckLicenseValidation : ITimerExecutor
    {
        public Timer Timer { get; }

        public TimerCheckLicenseValidation(int interval, Func<object> operation)
        {
            // With AutoReset, Elapsed fires again every interval milliseconds until Stop. Its
            // handler runs on a thread-pool thread, so a run that lasts longer than the interval
            // can overlap the next one. The operation's return value is discarded.
            Timer = new Timer(interval) { AutoReset = true };
            Timer.Elapsed += (sender, e) => operation();
        }

        public void Start() => Timer.Start();

        public void Stop() => Timer.Stop();
    }

    /// <summary>
    /// Validates the stored licence against the licence server, for a CheckValidationLicenseModel.
    /// </summary>
    internal class CheckLicenseStatusOpertaion : ITimerOpertaion
    {
        public object Opertaion(object obj = null)
        {
            // obj must be a CheckValidationLicenseModel. A null obj fails on the property reads
            // below, and any other type fails the cast.
            var input = (CheckValidationLicenseModel)obj;
            // Both log callbacks discard their text, so this Manager writes no logs.
            return new Manager(input.ProductID, text => { }, text => { }, input.DMZBaseUrl, input.DbPath)
                .Validate(new ValidateLicenseRequest
                {
                    ValidationType = LicenseValidationType.AppUserAndDmzStorages,
                    Counters = new string[0],
                    Permissions = new string[0]
                });
        }
    }

    internal static class TimerFactoryHandler
    {
        /// <summary>
        /// Runs the operation once now, then starts the timer that repeats it.
        /// </summary>
        public static void SetTimerOpertaionAndExecute(ITimerExecutor executor, ITimerOpertaion operation, object input, Action<string> logError)
        {
            try
            {
                // If the first run throws, Start is never reached, so the timer never runs and
                // only the error is logged.
                operation.Opertaion(input);
                executor.Start();
            }
            catch (Exception ex)
            {
                logError($"Torrelia.License | Timer - {ex}");
            }
        }
    }
}
