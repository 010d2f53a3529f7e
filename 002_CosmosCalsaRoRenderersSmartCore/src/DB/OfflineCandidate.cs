/*
 * Keeps one row per published checklist for a user, store and group; Checklist(OfflineCandidate)
 * builds not-started rows from these. Reads go through Get, GetAll or GetAllForGroup under a lock
 * on Database.Main, and GetAllAsync only moves GetAll onto the thread pool. UpdateValidatedDate
 * stamps many rows at once by Id. RecurRemain and ScheduleEndDateUtc are marked Ignore, so a row
 * read back holds 0 and null there until a caller sets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DB
{
    /// <summary>
    /// A published checklist kept for offline starts, with its questionnaire data and publishing
    /// policy. ValidatedDate is when the server last confirmed it.
    /// </summary>
    public class OfflineCandidate
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [Indexed]
        public Guid PublishedId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime DatePublishedUtc { get; set; }
        public int UserId { get; set; }
        public int StoreId { get; set; }
        public string GroupCode { get; set; }
        public string ChecklistData { get; set; }
        public string Language { get; set; }
        public string CategoryName { get; set; }
        public string CategoryDescription { get; set; }
        public int CategorySequence { get; set; }
        public string MajorCategoryName { get; set; }
        public string MajorCategoryDescription { get; set; }
        public int MajorCategorySequence { get; set; }
        public string MajorCategoryForeColor { get; set; }
        public string MajorCategoryBackColor { get; set; }
        public Guid? ModuleId { get; set; }
        public Guid? CategoryId { get; set; }
        public int Sequence { get; set; }
        public bool CanCancel { get; set; }
        public bool Precached { get; set; }
        public DateTime CachedDate { get; set; }
        public DateTime ValidatedDate { get; set; }
        public string PublishingPolicy { get; set; }

        /// <summary>
        /// Set by the publishing policy each time the offline list is built; not stored.
        /// </summary>
        [Ignore]
        public int RecurRemain { get; set; }
        /// <summary>
        /// Like RecurRemain it is not stored, so it is null on every row read from the table.
        /// </summary>
        [Ignore]
        public DateTime? ScheduleEndDateUtc { get; set; }

        public void Insert()
        {
            Database.Main.Insert(this);
        }

        /// <summary>
        /// Matches on Id, so the object must have been read from the table or inserted first.
        /// </summary>
        public void Update()
        {
            Database.Main.Update(this);
        }

        public void Delete()
        {
            Database.Main.Delete(this);
        }

        public static OfflineCandidate Get(Guid publishedId, int userId, int storeId, string groupCode)
        {
            lock (Database.Main)
            {
                // Null when no row matches all four keys. If several match, the first one the
                // query returns is used.
                return Database.Main.Table<OfflineCandidate>().FirstOrDefault(c => c.PublishedId == publishedId && c.UserId == userId && c.StoreId == storeId && c.GroupCode == groupCode);
            }
        }

        public static List<OfflineCandidate> GetAll(int userId, int storeId, string groupCode)
        {
            lock (Database.Main)
            {
                return Database.Main.Table<OfflineCandidate>().Where(c => c.UserId == userId && c.StoreId == storeId && c.GroupCode == groupCode).ToList();
            }
        }

        public static Task<List<OfflineCandidate>> GetAllAsync(int userId, int storeId, string groupCode)
        {
            // Runs the synchronous locked read on a thread-pool thread, and the lock is held for
            // the whole query there.
            return Task.Run(() => GetAll(userId, storeId, groupCode));
        }

        public static List<OfflineCandidate> GetAllForGroup(string groupCode)
        {
            lock (Database.Main)
            {
                return Database.Main.Table<OfflineCandidate>().Where(c => c.GroupCode == groupCode).ToList();
            }
        }

        public static void UpdateValidatedDate(List<int> ids, DateTime validatedDate)
        {
            lock (Database.Main)
            {
                // All the updates share one transaction, so they are committed together or not at
                // all. An empty list commits nothing.
                Database.Main.RunInTransaction(() =>
                {
                    foreach (var id in ids)
                        Database.Main.Execute("update OfflineCandidate set ValidatedDate = ? where Id = ?", validatedDate, id);
                });
            }
        }
    }
}
