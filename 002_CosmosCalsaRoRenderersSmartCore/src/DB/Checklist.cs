/*
 * Maps checklist rows onto a SQLite table through Database.Main and converts between a row and a
 * QuestionareWorkFlow. A started checklist enters through UpdateFromLiveQuestionareResult, which
 * sets Xml and clears the cached workflow. The QuestionareWorkFlow property parses Xml on first
 * read. UpdateAndSave writes an edited workflow back: it finds the row by LiveHeaderId, serializes
 * the workflow into Xml and replaces the row. Guids are held as strings, so each lookup converts
 * its Guid argument with ToString before comparing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.Questionare;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DB
{
    /// <summary>
    /// A checklist of one user at one store: a candidate not started yet, or a live run whose
    /// questionnaire is kept as plain XML. Rows with a ParentLiveHeaderId are included children.
    /// </summary>
    public class Checklist
    {
        /// <summary>
        /// Cached parse of Xml. UpdateFromLiveQuestionareResult clears it, and UpdateFromWorkFlow
        /// sets it directly, so no re-parse is needed.
        /// </summary>
        QuestionareWorkFlow _workFlow;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; }
        [Indexed]
        public string PublishedHeaderId { get; set; }
        [Indexed]
        public string LiveHeaderId { get; set; }
        public string ParentLiveHeaderId { get; set; }
        public int TemplateId { get; set; }
        public int UserId { get; set; }
        public int StoreId { get; set; }
        public string GroupCode { get; set; }
        public DateTime LiveDateUtc { get; set; }
        public DateTime LastChanged { get; set; }
        public DateTime? ScheduleEndUtc { get; set; }
        public DateTime? ToldServerLiveLocally { get; set; }
        public bool Started { get; set; }
        public bool Completed { get; set; }
        public bool IsFinalised { get; set; }
        public bool IsFollowUp { get; set; }
        public int FollowUpType { get; set; }
        public bool CanCancel { get; set; }
        public bool CachedCandidate { get; set; }
        public bool LiveLocally { get; set; }
        public int Progress { get; set; }
        public int RecurRemain { get; set; }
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
        /// <summary>
        /// When this is null or empty, as on a candidate built from an OfflineCandidate,
        /// QuestionareWorkFlow returns null.
        /// </summary>
        public string Xml { get; set; }

        /// <summary>
        /// Read from Xml on first use, with this row's live and published ids and offline flag,
        /// which the XML does not carry; null when there is no questionnaire (a follow-up).
        /// </summary>
        [Ignore]
        public QuestionareWorkFlow QuestionareWorkFlow
        {
            get
            {
                // Parses only once. After the first read _workFlow is non-null, and a later direct
                // change to Xml is not seen until _workFlow is cleared.
                if (_workFlow == null && !string.IsNullOrEmpty(Xml))
                {
                    _workFlow = ServiceLocator.Current.GetInstance<IZipHelper>().WorkFlowFromString(Xml);
                    // Guid.Parse throws FormatException when the stored text is not a valid Guid.
                    // A null id leaves the workflow's own value as it came from parsing.
                    if (LiveHeaderId != null)
                        _workFlow.LiveHeaderId = Guid.Parse(LiveHeaderId);
                    if (PublishedHeaderId != null)
                        _workFlow.PublishedHeaderId = Guid.Parse(PublishedHeaderId);
                    _workFlow.LiveLocally = LiveLocally;
                }
                return _workFlow;
            }
        }

        public Checklist()
        {
        }

        public Checklist(LiveQuestionare liveChecklist, string groupCode, string xml)
        {
            UpdateFromLiveQuestionareResult(liveChecklist, groupCode, xml);
        }

        /// <summary>
        /// A candidate from the offline cache, not started.
        /// </summary>
        public Checklist(OfflineCandidate candidate)
        {
            Name = candidate.Name;
            PublishedHeaderId = candidate.PublishedId.ToString();
            UserId = candidate.UserId;
            StoreId = candidate.StoreId;
            GroupCode = candidate.GroupCode;
            CanCancel = candidate.CanCancel;
            // No LiveHeaderId or Xml is set, so this row has no workflow, and Started stays false.
            CachedCandidate = true;
            RecurRemain = candidate.RecurRemain;
            ScheduleEndUtc = candidate.ScheduleEndDateUtc;
            LastChanged = candidate.CachedDate;
            CategoryName = candidate.CategoryName;
            CategoryDescription = candidate.CategoryDescription;
            CategorySequence = candidate.CategorySequence;
            MajorCategoryName = candidate.MajorCategoryName;
            MajorCategoryDescription = candidate.MajorCategoryDescription;
            MajorCategorySequence = candidate.MajorCategorySequence;
            MajorCategoryForeColor = candidate.MajorCategoryForeColor;
            MajorCategoryBackColor = candidate.MajorCategoryBackColor;
            ModuleId = candidate.ModuleId;
            CategoryId = candidate.CategoryId;
        }

        /// <summary>
        /// Takes the live ids, owner and the questionnaire (plain XML) of a started checklist.
        /// </summary>
        public void UpdateFromLiveQuestionareResult(LiveQuestionare liveChecklist, string groupCode, string xml)
        {
            // Both ids are stored in Guid.ToString() form, the same form that GetByLiveHeaderId
            // and GetByPublishedHeaderIdForUserAtStore compare against.
            LiveHeaderId = liveChecklist.LiveId.ToString();
            PublishedHeaderId = liveChecklist.PublishedId.ToString();
            Name = liveChecklist.Name;
            UserId = liveChecklist.UserId;
            StoreId = liveChecklist.StoreId;
            GroupCode = groupCode;
            LiveDateUtc = liveChecklist.LiveDateUtc;
            Xml = xml;
            // Makes the next QuestionareWorkFlow read parse the new xml instead of returning a
            // workflow built from the old one.
            _workFlow = null;
        }

        /// <summary>
        /// Keeps the workflow and writes it back into Xml.
        /// </summary>
        public void UpdateFromWorkFlow(QuestionareWorkFlow workFlow)
        {
            var zip = ServiceLocator.Current.GetInstance<IZipHelper>();
            // Later reads of QuestionareWorkFlow return this same instance, not a fresh parse of
            // Xml.
            _workFlow = workFlow;
            LiveHeaderId = workFlow.LiveHeaderId.ToString();
            PublishedHeaderId = workFlow.PublishedHeaderId.ToString();
            LiveLocally = workFlow.LiveLocally;
            // The workflow's string form passes through UnzipString before it is stored, while the
            // getter hands Xml straight to WorkFlowFromString.
            Xml = zip.UnzipString(zip.WorkFlowToString(workFlow));
        }

        public void UpdateToldServerLiveLocally(DateTime? toldServer)
        {
            lock (Database.Main)
            {
                // Writes only this column of the row with this Id. The object's own
                // ToldServerLiveLocally property is not changed, and null clears the column.
                Database.Main.Execute("update Checklist set ToldServerLiveLocally = ? where Id = ?", toldServer, Id);
            }
        }

        public void Insert()
        {
            Database.Main.Insert(this);
        }

        /// <summary>
        /// InsertOrReplace keys on Id. A row with the same Id is overwritten with every column of
        /// this object; otherwise a new row is added.
        /// </summary>
        public void Replace()
        {
            Database.Main.InsertOrReplace(this);
        }

        public void Delete()
        {
            Database.Main.Delete(this);
        }

        public static List<Checklist> All()
        {
            lock (Database.Main)
            {
                return Database.Main.Table<Checklist>().ToList();
            }
        }

        public static Checklist GetByLiveHeaderId(Guid liveHeaderId)
        {
            var id = liveHeaderId.ToString();
            lock (Database.Main)
            {
                // Returns the first row whose LiveHeaderId text matches, or null. The column is
                // indexed but not unique.
                return Database.Main.Table<Checklist>().FirstOrDefault(c => c.LiveHeaderId == id);
            }
        }

        public static List<Checklist> GetByPublishedHeaderIdForUserAtStore(Guid publishedHeaderId, int userId, int storeId)
        {
            var id = publishedHeaderId.ToString();
            lock (Database.Main)
            {
                // Returns candidate rows and started rows alike, since both carry the
                // PublishedHeaderId.
                return Database.Main.Table<Checklist>().Where(c => c.PublishedHeaderId == id && c.UserId == userId && c.StoreId == storeId).ToList();
            }
        }

        /// <summary>
        /// Stores the workflow's current state in its checklist row.
        /// </summary>
        public static void UpdateAndSave(QuestionareWorkFlow workFlow)
        {
            // A row with the workflow's LiveHeaderId must already exist. When none does, checklist
            // is null and the next line throws NullReferenceException.
            var checklist = GetByLiveHeaderId(workFlow.LiveHeaderId);
            checklist.UpdateFromWorkFlow(workFlow);
            // The UTC timestamp is set after copying the workflow, so Replace overwrites the found
            // row, keyed by its Id, with both changes together.
            checklist.LastChanged = DateTime.UtcNow;
            checklist.Replace();
        }
    }
}
