/*
 * Declares the read-only values a checklist list row shows: status flags, category grouping and
 * colours, progress and schedule. It also declares CancelAndDelete, which takes a DB User, and
 * GetRawChecklist, which returns the underlying DB.Checklist.
 */
using System;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.Questionare.Interfaces;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    /// <summary>
    /// One row of a checklist list: the user's own checklist (stored or a candidate) or one that
    /// another user started.
    /// </summary>
    public interface IChecklistModel
    {
        string Name { get; }
        Guid? LiveId { get; }
        bool CanDelete { get; }
        bool IsForThisUser { get; }
        bool Completed { get; }
        bool Started { get; }
        bool IsFinalised { get; }
        FollowUpTypes FollowUpType { get; }
        bool IsAFollowUpForUIPurposes { get; }
        bool IsFromLocalSource { get; }
        bool IsCachedCandidate { get; }
        string CategoryName { get; }
        int CategorySequence { get; }
        string MajorCategoryName { get; }
        int MajorCategorySequence { get; }
        string MajorCategoryForeColor { get; }
        string MajorCategoryBackColor { get; }
        Guid? ModuleId { get; }
        Guid? CategoryId { get; }
        DateTime LastChanged { get; }
        DateTime? ScheduleEnd { get; }
        /// <summary>
        /// A byte, so any progress exposed here lies between 0 and 255.
        /// </summary>
        byte Progress { get; }
        int RecurRemain { get; }
        void CancelAndDelete(User user);
        DB.Checklist GetRawChecklist();
        string SubTitle();
    }
}
