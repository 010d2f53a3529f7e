/*
 * Keeps one row per user, store and group code recording the last cache fill. Callers look the row
 * up with Get, then call Insert when it returns null, or change LastPrecacheDateUtc and call
 * Update. Get takes a lock on Database.Main for the read.
 */
using System;
using System.Linq;
using SQLite;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DB
{
    /// <summary>
    /// When the offline cache was last filled for a user at a store.
    /// </summary>
    public class CacheStatus
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int UserId { get; set; }
        public int StoreId { get; set; }
        public string GroupCode { get; set; }
        public DateTime LastPrecacheDateUtc { get; set; }

        public void Insert()
        {
            Database.Main.Insert(this);
        }

        /// <summary>
        /// Matches on the primary key Id, so only a row that was inserted or read back by Get is
        /// changed.
        /// </summary>
        public void Update()
        {
            Database.Main.Update(this);
        }

        public static CacheStatus Get(int userId, int storeId, string groupCode)
        {
            lock (Database.Main)
            {
                // Returns null when no row matches all three keys.
                return Database.Main.Table<CacheStatus>().FirstOrDefault(c => c.UserId == userId && c.StoreId == storeId && c.GroupCode == groupCode);
            }
        }
    }
}
