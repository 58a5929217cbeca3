/*
 * Abstract base supplying a default key and file name through virtual getters that derived classes
 * may override. Subclasses must implement reading, deleting and writing data at a given path.
 */
using Torrelia.License.SDK.Interfaces;

namespace Torrelia.License.Models
{
    abstract class SaveLicense : IReflection
    {
        private string _key = "torrelia";
        private string _filename = ".lic";


        public virtual string KEY { get => _key; }
        public virtual string FILENAME { get => _filename; }

        public abstract string ReadFile(string path);
        public abstract bool DeleteFile(string path);
        public abstract void WriteFile(string path, string data);
    }
}
