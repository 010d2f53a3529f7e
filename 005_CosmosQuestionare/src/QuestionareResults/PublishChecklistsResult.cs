/*
 * Collects the template ids of checklists to publish and records whether the result is active.
 * AddChecklistIds merges ids without duplicates and turns the result on. The ids travel through
 * XML as one comma-separated attribute.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Cosmos.Questionare.QuestionareResults
{
    /// <summary>
    /// The checklists (template ids) to publish once this checklist is finished; activated when a
    /// Publish Checklists action adds one.
    /// </summary>
    public class PublishChecklistsResult : QuestionareResult
    {
        public static string ResultType = "PublishChecklists";

        public PublishChecklistsResult()
            : base()
        {
            this._resultType = PublishChecklistsResult.ResultType;
            ChecklistIds = new List<int>();
        }

        public List<int> ChecklistIds { get; private set; }

        /// <summary>
        /// Ids already present are skipped, so adding [3, 7] and then [7, 9] leaves [3, 7, 9].
        /// Activated becomes true even when inIds is empty.
        /// </summary>
        public void AddChecklistIds(IEnumerable<int> inIds)
        {
            foreach (int id in inIds)
            {
                if (!ChecklistIds.Contains(id))
                {
                    ChecklistIds.Add(id);
                }
            }
            Activated = true;
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("Activated");
            if (value != null)
                Activated = bool.Parse(value);
            value = reader.GetAttribute("ChecklistIds");
            // A present list replaces the current one, so "3,7" gives [3, 7]. An empty attribute,
            // as written for no ids, keeps the existing list.
            if (!string.IsNullOrEmpty(value))
                ChecklistIds = value.Split(',').Select(int.Parse).ToList();
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("Activated", Activated.ToString());
            writer.WriteAttributeString("ChecklistIds", string.Join(",", ChecklistIds));
        }
    }
}
