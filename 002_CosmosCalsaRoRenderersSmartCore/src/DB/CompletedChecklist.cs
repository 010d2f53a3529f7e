/*
 * Keeps a local history row for each finished checklist in the SQLite store reached through
 * Database.Main. Instance methods write, update or remove a row, and static methods look rows up
 * by live id or by finish time. A row is built either from a Checklist or field by field, and it
 * is stamped with the current UTC time. Database.Init prunes rows by age on every start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DB
{
    public class CompletedChecklist
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; }
        public Guid PublishedId { get; set; }
        public Guid LiveId { get; set; }
        public int TemplateId { get; set; }
        public int UserId { get; set; }
        public int StoreId { get; set; }
        public string GroupCode { get; set; }
        /// <summary>
        /// Indexed because rows are both pruned and selected by comparing this time against a
        /// cut-off.
        /// </summary>
        [Indexed]
        public DateTime FinishedDateUtc { get; set; }
        public int FollowUpType { get; set; }

        public CompletedChecklist()
        {
        }

        public CompletedChecklist(Checklist checklist)
        {
            // Guid.Parse throws if either header id string is null or not in a GUID format, so no
            // row gets built from such a checklist.
            LiveId = Guid.Parse(checklist.LiveHeaderId);
            PublishedId = Guid.Parse(checklist.PublishedHeaderId);
            Name = checklist.Name;
            UserId = checklist.UserId;
            StoreId = checklist.StoreId;
            GroupCode = checklist.GroupCode;
            FinishedDateUtc = DateTime.UtcNow;
			FollowUpType = checklist.FollowUpType;
        }

        public void Insert()
        {
            // OR IGNORE makes SQLite skip the row silently instead of failing when it would break
            // a constraint, such as a primary key that is already in use.
            Database.Main.Insert(this, "OR IGNORE");
        }

        public void Update()
        {
            Database.Main.Update(this);
        }

        public void Delete()
        {
            Database.Main.Delete(this);
        }

        public static CompletedChecklist GetForLiveId(Guid liveId)
        {
            lock (Database.Main)
            {
                return Database.Main.Table<CompletedChecklist>().FirstOrDefault((w) => w.LiveId == liveId);
            }
        }

        public static void DeleteOlderThan(DateTime date)
        {
            lock (Database.Main)
            {
                // The comparison is strict, so a row finished exactly at date is kept.
                Database.Main.Execute("delete from CompletedChecklist where FinishedDateUtc < ?", new object[] { date });
            }
        }

        public static IEnumerable<CompletedChecklist> GetSinceDate(DateTime date)
        {
            lock (Database.Main)
            {
                // The comparison is strict, so a row finished exactly at date is left out.
                return Database.Main.Table<CompletedChecklist>().Where((w) => w.FinishedDateUtc > date);
            }
        }
    }
}
