using System;
using System.Collections.Generic;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A module or category of checklists; Texts holds the display name per language.
    /// </summary>
    public class TemplateCategory
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ForeColor { get; set; }
        public string BackColor { get; set; }
        public Guid? ParentId { get; set; }
        public int Sequence { get; set; }
        public Dictionary<string, string> Texts { get; set; }
        public List<TemplateCategory> ChildCategories { get; set; }
    }
}
