using System.IO;
using Org;

namespace RealEstatePOS.Classes
{
    internal static class FileUtils
    {
        /// <summary>
        /// Returns true when the file cannot be opened for exclusive reading. Because of
        /// OpenOrCreate, a missing file is created as an empty file and reported as not locked.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            try
            {
                using (FileStream stream = file.Open(FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                return true;
            }

            //file is not locked
            return false;
        }
    }
}
