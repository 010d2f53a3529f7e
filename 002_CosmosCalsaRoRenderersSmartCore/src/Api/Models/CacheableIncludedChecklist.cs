using System;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A child checklist of a cacheable checklist, located by step, question and included item.
    /// </summary>
    public class CacheableIncludedChecklist
    {
        public string Name { get; set; }
        public string ChecklistData { get; set; }
        public string Language { get; set; }
        public Guid StepId { get; set; }
        public Guid QuestionId { get; set; }
        public Guid IncludedItemId { get; set; }
        public int UserId { get; set; }
        public int StoreId { get; set; }
    }
}
