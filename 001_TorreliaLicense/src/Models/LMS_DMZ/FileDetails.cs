namespace Torrelia.License.Models.LMS_DMZ
{
    /// <summary>
    /// Where the license was written and which store holds it.
    /// </summary>
    public class FileDetails
    {
        /// <summary>
        /// The file path of the installed license
        /// It should be encrypted!
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// The SaveType the license is stored
        /// </summary>
        public SaveType SaveType { get; set; }
    }
}
