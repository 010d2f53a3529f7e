namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Category of a checklist candidate; Parent is its major category.
    /// </summary>
    public class CandidateCategory
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Sequence { get; set; }
        public string ForeColor { get; set; }
        public string BackColor { get; set; }
        public CandidateCategory Parent { get; set; }
    }
}
