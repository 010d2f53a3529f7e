using System;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A live checklist run; ChecklistData is the questionnaire XML, plain or zipped.
    /// </summary>
    public class LiveQuestionare
    {
        public Guid LiveId { get; set; }
        public Guid PublishedId { get; set; }
        public int UserId { get; set; }
        public int StoreId { get; set; }
        public string Name { get; set; }
        public string ChecklistData { get; set; }
        public DateTime LiveDateUtc { get; set; }
        public bool IsFollowup { get; set; }
        public string Status { get; set; }
    }
}
