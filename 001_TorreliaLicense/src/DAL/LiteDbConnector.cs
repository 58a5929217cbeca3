/*
 * Stores licence property records in named collections of a password-protected LiteDB file, with
 * each record's Key as its document id. Every public call opens the file, runs one read or one
 * write on one collection, and disposes the database before returning, so no handle is kept
 * between calls. The plain methods use the connection mode fixed at construction, and the
 * Shareable methods always use shared mode. Writes are logged through the optional debug callback
 * before the file is opened.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torrelia.License.DAL
{
    /// <summary>
    /// IDBConnector over a LiteDB file encrypted with the product ID. The file is opened for each
    /// call, so several managers and processes can use it; Shareable calls, and every call of a
    /// shareable connector, open it in shared mode.
    /// </summary>
    internal class LiteDbConnector : IDBConnector
    {
        /// <summary>
        /// One mapper for every instance. The static constructor registers Key as the id before any
        /// database is opened with this mapper.
        /// </summary>
        private static readonly BsonMapper _mapper = new BsonMapper();
        private readonly string _productID;
        private readonly string _dbFile;
        private readonly Action<string> _logDebug;
        /// <summary>
        /// When true, even the plain (non-Shareable) methods open the file in shared mode.
        /// </summary>
        private readonly bool _isShareable;

        static LiteDbConnector()
        {
            // Key becomes the document _id, and autoId false means no id is generated. Upserting a
            // record whose Key already exists therefore replaces it instead of adding a duplicate.
            _mapper.Entity<LicensePropertyDB>().Id(x => x.Key, false);
        }

        public LiteDbConnector(string productID, string dbFile, Action<string> logDebug, bool isShareable)
        {
            _productID = productID;
            _dbFile = dbFile;
            _logDebug = logDebug;
            _isShareable = isShareable;
        }

        public IEnumerable<LicensePropertyDB> Read(string table, string key) => read(table, key, _isShareable);
        /// <summary>
        /// Upsert inserts or replaces by Key, so calling Create twice with the same Key leaves a
        /// single record.
        /// </summary>
        public void Create(string table, LicensePropertyDB item) => write(table, _isShareable, c => c.Upsert(item));
        public void CreateBulk(string table, IEnumerable<LicensePropertyDB> items) => write(table, _isShareable, c => c.Upsert(items));
        /// <summary>
        /// Update matches by Key. The bool that LiteDB returns is discarded, so updating a Key that
        /// is not stored changes nothing and raises no error.
        /// </summary>
        public void Update(string table, LicensePropertyDB item) => write(table, _isShareable, c => c.Update(item));
        /// <summary>
        /// DeleteAll removes every record but keeps the collection itself.
        /// </summary>
        public void Delete(string table) => write(table, _isShareable, c => c.DeleteAll());

        public IEnumerable<LicensePropertyDB> ReadShareable(string table, string key) => read(table, key, true);
        public void CreateShareable(string table, LicensePropertyDB item) => write(table, true, c => c.Upsert(item));
        public void CreateBulkShareable(string table, IEnumerable<LicensePropertyDB> items) => write(table, true, c => c.Upsert(items));
        public void UpdateShareable(string table, LicensePropertyDB item) => write(table, true, c => c.Update(item));
        public void DeleteShareable(string table) => write(table, true, c => c.DeleteAll());

        private LiteDatabase open(bool shared)
        {
            // The product ID is the file password, so the file opens only with the same product
            // ID. Shared mode lets other processes open the file between calls, while Direct takes
            // the file for the life of this short-lived instance. UtcDate makes dates come back as
            // UTC.
            return new LiteDatabase(new ConnectionString
            {
                Filename = _dbFile,
                Password = _productID,
                Connection = shared ? ConnectionType.Shared : ConnectionType.Direct
            }, _mapper) { UtcDate = true };
        }

        private List<LicensePropertyDB> read(string table, string key, bool shared)
        {
            using (var db = open(shared))
            {
                var collection = db.GetCollection<LicensePropertyDB>(table);
                // A null or empty key returns the whole collection. Any other key returns only the
                // record with that exact Key, which is at most one because Key is the id. ToList
                // runs the query inside the using block, before the database is disposed.
                return string.IsNullOrEmpty(key)
                    ? collection.FindAll().ToList()
                    : collection.Find(x => x.Key == key).ToList();
            }
        }

        private void write(string table, bool shared, Action<ILiteCollection<LicensePropertyDB>> action)
        {
            // Only the table name is logged, never the record contents.
            _logDebug?.Invoke($"Torrelia.License | LiteDbConnector - write to {table}");
            using (var db = open(shared))
            {
                action(db.GetCollection<LicensePropertyDB>(table));
            }
        }
    }
}
