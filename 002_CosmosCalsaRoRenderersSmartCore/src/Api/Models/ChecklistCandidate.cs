using System;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A checklist the user may start or resume at a store. LiveId and LiveDateUtc are set once started; ModuleId is Guid.Empty when none; RecurRemain -1 means unlimited.
    /// </summary>
    public class ChecklistCandidate
    {
        public Guid PublishedId { get; set; }
        public string Name { get; set; }
        public DateTime DatePublishedUtc { get; set; }
        public Guid? LiveId { get; set; }
        public DateTime? LiveDateUtc { get; set; }
        public DateTime? FinalisedDateUtc { get; set; }
        public DateTime? ScheduleEndDateUtc { get; set; }
        public int Progress { get; set; }
        public int RecurRemain { get; set; }
        public bool IsFollowUp { get; set; }
        public int FollowUpType { get; set; }
        public bool CanCancel { get; set; }
        public Guid ModuleId { get; set; }
        public Guid? CategoryId { get; set; }
        public CandidateCategory Category { get; set; }
    }
}
