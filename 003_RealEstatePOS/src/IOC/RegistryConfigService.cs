/*
 * Reads and writes settings as named values under one key in the current user's registry hive,
 * which the constructor opens or creates and Dispose closes. Booleans and integers are stored as
 * DWORD values, and strings as string values.
 */
using Microsoft.Win32;
using System;
using System.Reactive.Subjects;

namespace RealEstatePOS.IOC
{
    public class RegistryConfigService : IDisposable, IConfigService
    {
        private readonly RegistryKey appKey;

        public RegistryConfigService()
        {
            appKey = Registry.CurrentUser.CreateSubKey(@"Software\Torrelia\RealEstatePOS", true);
        }
        public void SaveString(string key, string value)
        {
            appKey.SetValue(key, value, RegistryValueKind.String);
        }

        /// <summary>
        /// A missing value yields an empty string, and a value of any kind is turned into text,
        /// e.g. a DWORD 5 reads as "5".
        /// </summary>
        public string ReadString(string key)
        {
            return string.Format("{0}", appKey.GetValue(key, ""));
        }

        public void SaveBool(string key, bool value)
        {
            appKey.SetValue(key, value ? 1 : 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// A missing value falls back to the default; a stored 0 reads as false and any positive
        /// number as true.
        /// </summary>
        public bool ReadBool(string key, bool defaultValue = false)
        {
            int v = (int)appKey.GetValue(key, defaultValue ? 1 : 0);

            return v > 0;
        }

        public void SaveInt(string key, int value)
        {
            appKey.SetValue(key, value, RegistryValueKind.DWord);
        }

        public int ReadInt(string key, int defaultValue = 0)
        {
            int v = (int)appKey.GetValue(key, defaultValue);

            return v;
        }

        public void Dispose()
        {
            appKey?.Dispose();
        }
    }
}
