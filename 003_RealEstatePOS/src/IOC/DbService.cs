/*
 * Stores lawyer records in the "lawyers" collection of a LiteDB file, data.db, under the user's
 * application-data folder. Every method opens the database, works on the collection and closes it
 * when the method returns, so no connection is held between calls.
 */
using RealEstatePOS.ViewModels.ParticipantsDialogs;
using LiteDB;
using System;
using System.Linq;

namespace RealEstatePOS.IOC
{
    public class DbService : IDbService
    {
        private readonly string DbPath;
        public DbService()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, "RealEstatePOS"));
            DbPath = System.IO.Path.Combine(folder, "RealEstatePOS", "data.db");
        }
        /// <summary>
        /// Returns every stored lawyer; an empty collection gives an empty array.
        /// </summary>
        public LawyerInfo[] GetLawyers()
        {
            using var db = new LiteDatabase(DbPath);
            var col = db.GetCollection<LawyerInfo>("lawyers");

            var lawyers = col.Query().ToArray();

            return lawyers;
        }

        /// <summary>
        /// Replaces the whole collection with the given array, so any lawyer left out of it is
        /// removed.
        /// </summary>
        public void SaveLawyers(LawyerInfo[] lawyers)
        {
            using var db = new LiteDatabase(DbPath);
            var col = db.GetCollection<LawyerInfo>("lawyers");

            // The delete and the insert run in one transaction; a failed insert is rolled back
            // when the database closes uncommitted, so the stored lawyers stay.
            db.BeginTrans();
            col.DeleteAll();

            col.InsertBulk(lawyers);
            db.Commit();
        }

        /// <summary>
        /// Matches the license number exactly; returns null when none matches and the first one
        /// found when several do.
        /// </summary>
        public LawyerInfo GetLawyerByLicenseNumber(string licenseNumber)
        {
            using var db = new LiteDatabase(DbPath);
            var col = db.GetCollection<LawyerInfo>("lawyers");

            return col.Find(l => l.LicenseNumber == licenseNumber).FirstOrDefault();
        }

        /// <summary>
        /// Inserts without looking up the license number, so one number can be stored twice.
        /// </summary>
        public void AddLawyer(LawyerInfo lawyerInfo)
        {
            using var db = new LiteDatabase(DbPath);
            var col = db.GetCollection<LawyerInfo>("lawyers");

            col.Insert(lawyerInfo);
        }

        /// <summary>
        /// Copies only Address from the argument onto the stored record found by license number;
        /// the argument's other fields are not written.
        /// </summary>
        public void UpdateLawyer(LawyerInfo lawyerInfo)
        {
            using var db = new LiteDatabase(DbPath);

            var col = db.GetCollection<LawyerInfo>("lawyers");

            var lawyer = col.Find(l => l.LicenseNumber == lawyerInfo.LicenseNumber).FirstOrDefault();
            lawyer.Address = lawyerInfo.Address;

            var isSucess = col.Update(lawyer);

        }
    }
}
