using System;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A photo of a question in a live checklist.
    /// </summary>
    public class Photo
    {
        public Guid LiveId { get; set; }
        public Guid StepId { get; set; }
        public Guid QuestionId { get; set; }
        public string ContentType { get; set; }
    }
}
