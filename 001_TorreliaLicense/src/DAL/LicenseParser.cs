using System;
using System.Collections.Generic;
using System.Linq;
using Torrelia.License.Models.License;

namespace Torrelia.License.DAL
{
    /// <summary>
    /// Turns the licence's properties into rows: numbers become int counters with no usage yet,
    /// true/false become bool permissions, anything else stays text.
    /// </summary>
    internal static class LicenseParser
    {
        public static List<LicensePropertyDB> ParseToDatabase(IList<LicenseProperty> properties, DateTime lastReset)
        {
            return properties.Select(p => new LicensePropertyDB
            {
                Key = p.Key,
                Value = int.TryParse(p.Value.Value, out int number) ? number
                    : bool.TryParse(p.Value.Value, out bool flag) ? flag : (object)p.Value.Value,
                Usage = 0,
                ResetsEvery = p.Value.ResetsEvery,
                LastResetDateTime = lastReset
            }).ToList();
        }

        public static List<LicensePropertyDB> ParseToDatabase2(IList<LicenseProperty> properties, DateTime lastReset) => ParseToDatabase(properties, lastReset);
    }
}
