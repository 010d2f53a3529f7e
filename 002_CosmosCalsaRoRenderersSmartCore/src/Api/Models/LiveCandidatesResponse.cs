using System.Collections.Generic;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// The candidate list for a user at a store, with the modules and checklists others have started.
    /// </summary>
    public class LiveCandidatesResponse
    {
        public List<ChecklistCandidate> Candidates { get; set; }
        public IList<TemplateCategory> Modules { get; set; }
        public List<ChecklistStartedByOtherUser> OtherChecklists { get; set; }
    }
}
