using System;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A published checklist the device holds, and when it was cached (UTC).
    /// </summary>
    public class CachedPublishedChecklist
    {
        public Guid PublishedHeaderId { get; set; }
        public DateTime DateCached { get; set; }
    }
}
