using System.Collections.Generic;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Body of the pre-cache candidates request: what the device already holds.
    /// </summary>
    public class CacheableCandidatesRequest
    {
        public List<CachedPublishedChecklist> CurrentlyCached { get; set; }
    }
}
