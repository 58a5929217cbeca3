/*
 * Names the configuration settings as string keys, each equal to its own identifier through
 * nameof, so EnableSpreadSignatures holds "EnableSpreadSignatures".
 */
using Microsoft.Win32;
using RealEstatePOS.Classes;

namespace RealEstatePOS.IOC
{
    public class ConfigConstants
    {
        /// <summary>
        /// Renaming a constant also changes the key text it yields, so a value saved under the old
        /// name is no longer found through it.
        /// </summary>
        public const string EnableSpreadSignatures = nameof(EnableSpreadSignatures);
        public const string EnableLawyerSpreadSignatures = nameof(EnableLawyerSpreadSignatures);
        public const string SearchAllAdapters = nameof(SearchAllAdapters);
        public const string ConnectionType = nameof(ConnectionType);
        public const string AutoSaveBackup = nameof(AutoSaveBackup);
        public const string AutoSaveBackupTime = nameof(AutoSaveBackupTime);
        public const string IpAddress = nameof(IpAddress);
        public const string Tablets = nameof(Tablets);
        public const string MultiDocumentMode = nameof(MultiDocumentMode);
        public const string MultiDocumentSignatureSpread = nameof(MultiDocumentSignatureSpread);
    }
}
