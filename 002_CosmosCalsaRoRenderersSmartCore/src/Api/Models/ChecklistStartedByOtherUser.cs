using System;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Summary of a checklist another user has started at the store.
    /// </summary>
    public class ChecklistStartedByOtherUser
    {
        public string ChecklistName { get; set; }
        public string UserFullName { get; set; }
        public DateTime LiveDateUtc { get; set; }
        public Guid? LiveId { get; set; }
        public byte Progress { get; set; }
        public string MajorCategoryName { get; set; }
        public Guid MajorCategoryId { get; set; }
    }
}
