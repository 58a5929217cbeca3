/*
 * Disposable key-value settings store with save and read pairs for strings, bools and ints; the
 * bool and int readers take defaults.
 */
using System;

namespace RealEstatePOS.IOC
{
    public interface IConfigService : IDisposable
    {
        void SaveString(string key, string value);
        string ReadString(string key);
        void SaveBool(string key, bool value);
        bool ReadBool(string key, bool defaultValue = false);
        void SaveInt(string key, int value);
        int ReadInt(string key, int defaultValue = 0);
    }
}
