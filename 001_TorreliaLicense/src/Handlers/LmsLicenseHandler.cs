/*
 * Converts licence-server JSON to UsageInformation and DeactivationKeyInfo objects and back, using
 * DataContractJsonSerializer over UTF-8 memory streams. It also turns reset-period text such as "2
 * w" into a TimeSpan measured from the current UTC time. A new serializer is made for each call,
 * and the only state is the debug logger.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using Torrelia.License.Interfaces;
using Torrelia.License.Models;
using Torrelia.License.Models.LMS_DMZ;

namespace Torrelia.License.Handlers
{
    /// <summary>
    /// Reads and writes the licence server's JSON (data-contract form: dictionaries as Key/Value
    /// lists, dates as \/Date(ms)\/), the form the licence is signed in.
    /// </summary>
    internal class LmsLicenseHandler : ILmsLicenseHandler
    {
        private readonly Action<string> _logDebug;

        public LmsLicenseHandler(Action<string> logDebug = null)
        {
            // A missing logger becomes a no-op, so String2Time can always invoke it.
            _logDebug = logDebug ?? (text => { });
        }

        public UsageInformation DeserializeLicenseData(string json) => deserialize<UsageInformation>(json);

        public DeactivationKeyInfo DeserializeDeactivationKey(string json) => deserialize<DeactivationKeyInfo>(json);

        public string Serialize(object obj)
        {
            using (var stream = new MemoryStream())
            {
                // The serializer is built for the runtime type of obj, so a derived object is
                // written with its own data members.
                new DataContractJsonSerializer(obj.GetType()).WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static T deserialize<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // The cast assumes the JSON describes a T. Errors from ReadObject go straight to
                // the caller.
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        private enum ValidResetPeriod
        {
            Never = 0,
            Week = 1,
            Month = 2,
            Year = 3
        }

        public TimeSpan String2Time(string resetsEvery)
        {
            // Lower-casing makes the unit letter case-insensitive, so "3 M" matches like "3 m".
            var periodString = resetsEvery.ToLower();
            var period = ValidResetPeriod.Never;
            var number = -1;

            // minimal requirement:
            // 1 digit followed by a letter
            var match = Regex.Match(periodString, @"(^\d+)(\s+)?([wmy])");
            // The pattern needs digits at the very start, optional whitespace, then w, m or y, and
            // anything after the letter is ignored. "3 months" gives "3" and "m", while "every 3
            // weeks" does not match.
            if (match.Success)
            {
                var amount = match.Groups[1].Value;
                var letter = match.Groups[3].Value;
                _logDebug.Invoke("Torrelia.License | regex matches for [" + periodString + "], Period of time: " + letter + ", Number of periods: " + amount + ".");

                // This line is outside the try, so a digit run larger than int's range throws
                // OverflowException to the caller.
                number = Convert.ToInt32(amount);

                if (letter == "w")
                    period = ValidResetPeriod.Week;
                else if (letter == "m")
                    period = ValidResetPeriod.Month;
                else if (letter == "y")
                    period = ValidResetPeriod.Year;
            }

            // With no match the period stays Never, and the result is MaxValue.
            if (period == ValidResetPeriod.Never)
            {
                _logDebug.Invoke("Torrelia.License | failed to find valid TimeSpan value for [" + periodString + "].");
                return TimeSpan.MaxValue;
            }

            try
            {
                // Months and years use calendar arithmetic from now, so their length varies. One
                // month counted from the 31st of a month that is followed by a 30-day month gives
                // 30 days, not 31.
                var now = DateTime.UtcNow;
                var update = now;
                switch (period)
                {
                    case ValidResetPeriod.Week:
                        // Weeks are exact: "2w" gives 14 days.
                        update = now.AddDays((number * 7));
                        return update.Subtract(now);
                    case ValidResetPeriod.Month:
                        update = now.AddMonths(number);
                        return update.Subtract(now);
                    case ValidResetPeriod.Year:
                        update = now.AddYears(number);
                        return update.Subtract(now);
                }
            }
            catch { /* ignore errors */ }

            // This is reached when the date arithmetic throws, for example when a count is so
            // large that the date would pass DateTime.MaxValue.
            return TimeSpan.MaxValue;
        }
    }
}
