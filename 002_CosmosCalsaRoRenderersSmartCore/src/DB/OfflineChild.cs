/*
 * Stores one row per included checklist that can be started offline, under its parent's published
 * id. Get needs the exact seven-part key (parent, step, question, included item, user, store,
 * group) and returns null when any part differs. Callers then either Insert a new row or change
 * the found one and Update it by Id.
 */
using System;
using System.Linq;
using SQLite;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DB
{
    /// <summary>
    /// An included checklist kept for offline starts, found by its parent's published id and the
    /// step, question and included item it belongs to.
    /// </summary>
    public class OfflineChild
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; }
        [Indexed]
        public Guid ParentPublishedId { get; set; }
        public Guid StepId { get; set; }
        public Guid QuestionId { get; set; }
        public Guid IncludedItemId { get; set; }
        public int UserId { get; set; }
        public int StoreId { get; set; }
        public string GroupCode { get; set; }
        public string ChecklistData { get; set; }
        public string Language { get; set; }
        public bool Precached { get; set; }
        public DateTime CachedDate { get; set; }

        public void Insert()
        {
            Database.Main.Insert(this);
        }

        public void Update()
        {
            // Matches on Id, so only a row read back by Get or already inserted is changed.
            Database.Main.Update(this);
        }

        public static OfflineChild Get(Guid parentPublishedId, Guid stepId, Guid questionId, Guid includedItemId, int userId, int storeId, string groupCode)
        {
            lock (Database.Main)
            {
                return Database.Main.Table<OfflineChild>().FirstOrDefault(c => c.ParentPublishedId == parentPublishedId && c.StepId == stepId && c.QuestionId == questionId
                    && c.IncludedItemId == includedItemId && c.UserId == userId && c.StoreId == storeId && c.GroupCode == groupCode);
            }
        }
    }
}
