using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SQLite;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DB
{
    /// <summary>
    /// A module (no ParentId) or category of a group, kept from the last download. Texts is the
    /// JSON of the display names by language.
    /// </summary>
    public class TemplateCategory
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ForeColor { get; set; }
        public string BackColor { get; set; }
        public Guid? ParentId { get; set; }
        public int Sequence { get; set; }
        public string Texts { get; set; }
        public string GroupCode { get; set; }

        /// <summary>
        /// The name in the given two-letter language, or Name when there is none.
        /// </summary>
        public string DisplayName(string lang)
        {
            var texts = string.IsNullOrEmpty(Texts) ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(Texts);
            if (texts != null && lang != null && texts.TryGetValue(lang, out var text) && !string.IsNullOrEmpty(text))
                return text;
            return Name;
        }

        public void Insert()
        {
            Database.Main.Insert(this);
        }

        public void Update()
        {
            Database.Main.Update(this);
        }

        public static TemplateCategory Get(Guid id, string groupCode)
        {
            lock (Database.Main)
            {
                return Database.Main.Table<TemplateCategory>().FirstOrDefault(t => t.Id == id && t.GroupCode == groupCode);
            }
        }

        public static List<TemplateCategory> All()
        {
            lock (Database.Main)
            {
                return Database.Main.Table<TemplateCategory>().ToList();
            }
        }
    }
}
