/*
 * Keeps the license in the current user's isolated storage for this assembly, inside a folder
 * named by the inherited KEY constant. Each method opens the store, performs one operation and
 * disposes the store. Failures inside each try are rethrown as a plain Exception that wraps the
 * original.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace Torrelia.License.Models.LicenseStore
{
    internal class IsolatedStorage : SaveLicense
    {
        public override bool DeleteFile(string path)
        {
            bool successfullyRemoveLicense = false;

            try
            {

                using (var iso = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    // Deleting a missing file throws and is wrapped, so this method either returns
                    // true or throws.
                    iso.DeleteFile(Path.Combine(KEY, path));
                    successfullyRemoveLicense = true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to read license to {path}", ex);
            }

            return successfullyRemoveLicense;
        }

        public override string ReadFile(string path)
        {
            try
            {
                // Reads KEY/path. To read back what WriteFile stored, path must equal KEY +
                // FILENAME.
                using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForAssembly())
                using (var stream = new IsolatedStorageFileStream(Path.Combine(KEY, path), FileMode.Open, iso))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to read license to {path}", ex);
            }

        }
      
        /// <summary>
        /// The path argument does not choose the location. The data always goes to
        /// KEY/KEY+FILENAME, and path appears only in the error message.
        /// </summary>
        public override void WriteFile(string path, string data)
        {
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForAssembly())
            {
                // Creating the folder happens outside the try, so a failure here is not wrapped.
                iso.CreateDirectory(KEY);
                try
                {
                    using (var stream = new IsolatedStorageFileStream(Path.Combine(KEY, KEY + FILENAME), FileMode.Create, iso))
                    {
                        var sw = new StreamWriter(stream);
                        // WriteLine appends a newline, so ReadFile returns the data followed by a
                        // line break.
                        sw.WriteLine(data);
                        // The writer is never disposed, so this flush is what pushes its buffered
                        // text into the stream before the stream closes.
                        sw.Flush();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Unable to read license to {path}", ex);
                }
            }
        }
    }
}
