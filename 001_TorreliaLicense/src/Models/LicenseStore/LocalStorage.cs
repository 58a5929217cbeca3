/*
 * Keeps the license as a plain file on disk. WriteFile treats path as a directory, while ReadFile
 * and DeleteFile treat it as the full file path. Errors are rethrown as a plain Exception wrapping
 * the cause.
 */
using Torrelia.License.Interfaces;
using System;
using System.IO;

namespace Torrelia.License.Models.LicenseStore
{
    internal class LocalStorage : SaveLicense
    {
        public override bool DeleteFile(string path)
        {
            bool successfullyRemoveLicense = false;
            // A missing file returns false instead of throwing. True comes back only after a
            // delete that did not throw.
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                    successfullyRemoveLicense = true;

                }
                catch (Exception ex)
                {
                    throw new Exception($"Unable to delete license to {path}", ex);
                }

            }

            return successfullyRemoveLicense;
        }

        public override string ReadFile(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to read license to {path}", ex);
            }
        }
      
        public override void WriteFile(string path, string data)
        {
            try
            {
                // Writes KEY + FILENAME inside the directory path and replaces any existing file.
                // To read it back, pass the combined path to ReadFile.
                File.WriteAllText(Path.Combine(path, KEY + FILENAME), data);
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to write license to {path}", ex);
            }
        }
    }
}
