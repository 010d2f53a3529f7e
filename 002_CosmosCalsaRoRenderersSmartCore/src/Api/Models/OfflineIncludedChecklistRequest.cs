using System;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// An included checklist started offline, with what the server needs to record it and its parent.
    /// </summary>
    public class OfflineIncludedChecklistRequest : IncludedChecklistRequest
    {
        public string LiveDateUtc { get; set; }
        public Guid PublishedId { get; set; }
        public string ParentChecklistData { get; set; }
        public Guid ParentLiveId { get; set; }
        public Guid ParentPublishedId { get; set; }
        public int StoreId { get; set; }
        public string ParentLiveDateUtc { get; set; }
    }
}
