/*
 * Plain data holder with no behaviour: every member is a settable property, so a serializer or a
 * caller fills it in one field at a time.
 */
using System;
using System.Collections.Generic;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A published checklist with its questionnaire data, for offline use.
    /// </summary>
    public class CacheableChecklist
    {
        public Guid PublishedId { get; set; }
        public int UserId { get; set; }
        public int StoreId { get; set; }
        public string Name { get; set; }
        public DateTime DatePublishedUtc { get; set; }
        public string ChecklistData { get; set; }
        public string Language { get; set; }
        public bool CanCancel { get; set; }
        /// <summary>
        /// Stays null until assigned, because no constructor creates the list.
        /// </summary>
        public List<CacheableIncludedChecklist> IncludedChecklists { get; set; }
    }
}
