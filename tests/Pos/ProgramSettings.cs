using System.Configuration;

namespace RealEstatePOS.Tests.Pos
{
    /// <summary>
    /// The program's appSettings, as the test host's configuration file holds them: the tests
    /// point the licence server, the licence store and the fonts at this machine.
    /// </summary>
    internal static class ProgramSettings
    {
        private static readonly object Sync = new object();

        public static void Set(string key, string value)
        {
            lock (Sync)
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings.Remove(key);
                config.AppSettings.Settings.Add(key, value);
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
