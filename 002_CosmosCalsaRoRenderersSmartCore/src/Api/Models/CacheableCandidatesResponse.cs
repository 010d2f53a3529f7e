using System;
using System.Collections.Generic;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Checklists the user may pre-cache for a store, those to drop, and the modules.
    /// </summary>
    public class CacheableCandidatesResponse
    {
        public List<CacheableCandidate> CacheableCandidates { get; set; }
        public List<Guid> ArchivedPublishedIds { get; set; }
        public List<TemplateCategory> Modules { get; set; }
    }

    public class CacheableCandidate
    {
        public Guid PublishedId { get; set; }
        public string Name { get; set; }
        public Guid? ModuleId { get; set; }
        public Guid? CategoryId { get; set; }
        public int Sequence { get; set; }
    }
}
