using System.Collections.Generic;

namespace Torrelia.License.DAL
{
    /// <summary>
    /// Rows of the licence tables, keyed by LicensePropertyDB.Key. Read with an empty key returns
    /// the whole table. The Shareable twins open the file so that other processes may share it.
    /// </summary>
    internal interface IDBConnector
    {
        IEnumerable<LicensePropertyDB> Read(string table, string key);
        void Create(string table, LicensePropertyDB item);
        void CreateBulk(string table, IEnumerable<LicensePropertyDB> items);
        void Update(string table, LicensePropertyDB item);
        void Delete(string table);

        IEnumerable<LicensePropertyDB> ReadShareable(string table, string key);
        void CreateShareable(string table, LicensePropertyDB item);
        void CreateBulkShareable(string table, IEnumerable<LicensePropertyDB> items);
        void UpdateShareable(string table, LicensePropertyDB item);
        void DeleteShareable(string table);
    }
}
