/*
 * Keeps the license as a string value in the current user's registry. Inside this class, the local
 * KEY and FILENAME constants take precedence over any inherited constants with the same names.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Torrelia.License.Models.LicenseStore
{
    /// <summary>
    /// Stores the license as the string value torrelia.lic under HKEY_CURRENT_USER\torrelia.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class RegistryStorage : SaveLicense
    {
        private const string KEY = "torrelia";
        private const string FILENAME = ".lic";
        

        public override bool DeleteFile(string path)
        {
            try
            {
                // Blanks the stored value first. DeleteValue then uses path as given, while
                // ReadFile uses only its file-name part.
                WriteFile(path, "");
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(KEY))
                {
                    rk.DeleteValue(path);
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to delete license to {path}", ex);
            }
        }

        public override string ReadFile(string path)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(KEY))
                {
                    // Only the file-name part of path is used, so C:\x\torrelia.lic looks up
                    // torrelia.lic. A missing value yields null, and a missing key throws and
                    // yields an empty string.
                    return rk.GetValue(Path.GetFileName(path)) as string;
                }
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
        
        public override void WriteFile(string path, string data)
        {
            try
            {
                // The path argument is ignored, and the value name is always KEY + FILENAME.
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                rk.SetValue(KEY + FILENAME, data);
                rk.Close();
            }
            catch
            { 
               
            }
            
        }


    }
}
