namespace Torrelia.License.Models.LMS_DMZ
{
    /// <summary>
    /// The type of State object that used to save usage information.
    /// </summary>
    public enum SaveType
    {
        /// <summary>
        /// Save a file to IsolatedStorage.
        /// </summary>
        IsolatedStorage,

        /// <summary>
        /// Save a file the the Windows Registry.
        /// </summary>
        Registry,

        /// <summary>
        /// Save a file the the LocalStorage.
        /// </summary>
        LocalStorage
    }
}
