using System;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Starts or finishes an included checklist: where it sits in the parent, who, and the checklist data.
    /// </summary>
    public class IncludedChecklistRequest
    {
        public Guid StepId { get; set; }
        public Guid QuestionId { get; set; }
        public Guid IncludedQuestionItemId { get; set; }
        public Guid UserGuid { get; set; }
        public string ChecklistData { get; set; }
    }
}
