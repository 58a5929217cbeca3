using System.Collections.Generic;
using PDFSigningApp.Classes;

namespace RealEstatePOS.Tests.Pos
{
    /// <summary>
    /// The program's appSettings, written as the signing control's settings are: the tests point
    /// the licence server, the licence store and the fonts at this machine.
    /// </summary>
    internal static class ProgramSettings
    {
        private static readonly object Sync = new object();

        public static void Set(string key, string value)
        {
            lock (Sync)
                AppSettingsData.ApplySettings(new Dictionary<string, string> { [key] = value });
        }
    }
}
