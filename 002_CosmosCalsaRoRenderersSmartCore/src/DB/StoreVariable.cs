/*
 * Persists one value per store, group and name, together with the time it last changed.
 * StoreVariablesDataSource reads all of a store's values through GetAll and upserts each one by
 * calling Get and then Insert or Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DB
{
    /// <summary>
    /// One store variable of a group, by its full dotted name (e.g. "Store.ProgressBlockers.A").
    /// </summary>
    public class StoreVariable
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int StoreId { get; set; }
        public string GroupCode { get; set; }
        [Indexed]
        public string Name { get; set; }
        public string Value { get; set; }
        public DateTime LastChanged { get; set; }

        public void Insert()
        {
            Database.Main.Insert(this);
        }

        public void Update()
        {
            // Matches on Id, so only a row read back by Get or already inserted is updated.
            Database.Main.Update(this);
        }

        public static StoreVariable Get(int storeId, string groupCode, string name)
        {
            lock (Database.Main)
            {
                return Database.Main.Table<StoreVariable>().FirstOrDefault(v => v.StoreId == storeId && v.GroupCode == groupCode && v.Name == name);
            }
        }

        public static List<StoreVariable> GetAll(int storeId, string groupCode)
        {
            lock (Database.Main)
            {
                return Database.Main.Table<StoreVariable>().Where(v => v.StoreId == storeId && v.GroupCode == groupCode).ToList();
            }
        }
    }
}
