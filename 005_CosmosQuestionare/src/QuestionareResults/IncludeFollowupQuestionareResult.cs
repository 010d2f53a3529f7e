/*
 * Keeps a list of activated checklist ids and an integer FollowUpType. AddActivatedChecklistId
 * adds ids without repeats and marks the result activated. For XML, ActivatedChecklistIdsAsString
 * flattens the list to one comma-separated attribute and parses it back through the same property.
 * FindIncludeFollowupQuestionareResults returns the first such result in a questionnaire, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;


namespace Cosmos.Questionare.QuestionareResults
{
    public class IncludeFollowupQuestionareResult : QuestionareResult
    {
        public IncludeFollowupQuestionareResult()
            : base()
        {
            this._resultType = IncludeFollowupQuestionareResult.ResultType;

            this.ActivatedChecklistIds = new List<int>();
        }

        public IncludeFollowupQuestionareResult(string inName)
            : this()
        {
            this.Name = inName;
        }

        public List<int> ActivatedChecklistIds { get; protected set; }

        public int FollowUpType { get; set; }

        public static string ResultType = "IncludeFollowupQuestionare";

        public void AddActivatedChecklistId(int inId)
        {
            // Duplicates are ignored, but Activated is set to true even when the id was already
            // present.
            if (!this.ActivatedChecklistIds.Contains(inId))
            {
                this.ActivatedChecklistIds.Add(inId);
            }

            this.Activated = true;
        }

        protected string ActivatedChecklistIdsAsString
        {
            get
            {
                // Example: ids 3 and 7 build "3,7," and TrimEnd turns it into "3,7". An empty list
                // gives an empty string.
                string idsAsString = string.Empty;

                foreach (int id in this.ActivatedChecklistIds)
                {
                    idsAsString += id.ToString() + ",";
                }

                return idsAsString.TrimEnd(new char[] { ',' });
            }

            set
            {
                // Null or empty text returns early without clearing, so an empty attribute leaves
                // the current ids in place.
                if (string.IsNullOrEmpty(value) == true)
                    return;

                this.ActivatedChecklistIds.Clear();

                // Every piece must be an integer or int.Parse throws; for example, "3,,7" fails on
                // the empty middle piece. Repeats in the text are kept, unlike in
                // AddActivatedChecklistId.
                string[] ids = value.Split(new char[] { ',' });

                foreach (string idAsString in ids)
                {
                    ActivatedChecklistIds.Add(int.Parse(idAsString));
                }
            }
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);

            // A missing attribute keeps the current value, and values that are present must parse.
            string value = reader.GetAttribute("Activated");
            if (value != null) this.Activated = bool.Parse(value);
            value = reader.GetAttribute("ActivatedChecklistIds");
            if (value != null) this.ActivatedChecklistIdsAsString = value;
            value = reader.GetAttribute("FollowUpType");
            if (value != null) this.FollowUpType = int.Parse(value);
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);

            writer.WriteAttributeString("Activated", this.Activated.ToString());
            // This attribute is always written, and it is empty when the list is empty.
            writer.WriteAttributeString("ActivatedChecklistIds", this.ActivatedChecklistIdsAsString);
            writer.WriteAttributeString("FollowUpType", this.FollowUpType.ToString());
        }

        public static IncludeFollowupQuestionareResult FindIncludeFollowupQuestionareResults(IQuestionare inQuestionare)
        {
            foreach (IQuestionareResult result in inQuestionare.Results.Values)
            {
                if (result is IncludeFollowupQuestionareResult)
                {
                    return result as IncludeFollowupQuestionareResult;
                }
            }

            return null;
        }
    }
}
