using System.Net;
using System;
using System.Globalization;

namespace Torrelia.License.Models.Times
{
    class TimeHandler
    {
        /// <summary>
        /// Reads the time from the Date header of a web response, with a one-second timeout. The
        /// address is the setting TORRELIA_TIME_URL (an environment variable), by default Google's
        /// home page. On any failure it falls back to the local UTC clock. DateTime.Parse on an RFC 1123 header gives
        /// local time, not UTC, so the two paths can differ in Kind.
        /// </summary>
        public static DateTime GetDateTime()
        {
            try
            {
                var myHttpWebRequest = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("TORRELIA_TIME_URL") ?? "https://www.google.com");
                myHttpWebRequest.Timeout = 1000;
                using (WebResponse response = myHttpWebRequest.GetResponse())
                {
                    return DateTime.Parse(response.Headers["date"]);
                }
            }
            catch
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Tries Convert.ToDateTime first, then an exact match against every pattern of the current
        /// culture. It returns false when neither works.
        /// </summary>
        public static bool ConvertToDateTime(object dateTime, Action<string> debudLogger, Action<string> errorLogger, out DateTime result)
        {
            try
            {
                debudLogger("Torrelia.License |  in ConvertToDateTime");

                result = Convert.ToDateTime(dateTime);
                return true;
            }
            catch
            {
                try
                {
                    debudLogger("Torrelia.License | Failed to parse by Convert.ToDateTime");

                    var formats =
                    CultureInfo.CurrentCulture.DateTimeFormat.GetAllDateTimePatterns();
                    debudLogger($"Torrelia.License | Parse by patterns , total foramts {formats.Length}");

                    // This throws if dateTime is null; the catch below logs it and leaves result
                    // as default.
                    if (DateTime.TryParseExact(dateTime.ToString(), formats, CultureInfo.CurrentCulture, DateTimeStyles.None, out result))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    errorLogger($"Torrelia.License |Fail to parse {dateTime} | {ex}");
                    result = default;
                }
                return false;
            }



        }
    }
}
