using System.Xml;

namespace Cosmos.Questionare.QuestionareResults
{
    /// <summary>
    /// The questionnaire's score bands; each question's report gets the text of the band its
    /// score falls in. Every questionnaire has one.
    /// </summary>
    public class ScoreLookupManager : QuestionareResult
    {
        private ScoreLookupList _lookups;

        public static string ResultType = "ScoreLookupManager";

        public ScoreLookupManager()
            : base()
        {
            this._resultType = ScoreLookupManager.ResultType;
            _lookups = new ScoreLookupList();
        }

        /// <summary>
        /// The first band holding the score, or null.
        /// </summary>
        public ScoreLookup FindLookupForScore(decimal inScore)
        {
            foreach (ScoreLookup lookup in _lookups.Values)
            {
                if (lookup.Contains(inScore))
                {
                    return lookup;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a ScoreLookupManager unless the questionnaire already has one.
        /// </summary>
        public static void AddToQuestionare(IQuestionare inQuestionare)
        {
            if (FindScoreLookupManagerResults(inQuestionare) == null)
            {
                inQuestionare.Results.Add(new ScoreLookupManager());
            }
        }

        /// <summary>
        /// Returns the first one, or null when the questionnaire (or its results) has none.
        /// </summary>
        public static ScoreLookupManager FindScoreLookupManagerResults(IQuestionare inQuestionare)
        {
            if (inQuestionare == null)
            {
                return null;
            }
            foreach (IQuestionareResult result in inQuestionare.Results.Values)
            {
                if (result is ScoreLookupManager)
                {
                    return result as ScoreLookupManager;
                }
            }
            return null;
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.ReadStartElement();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.Name == "Lookups")
                    _lookups.ReadXml(reader);
                else
                    reader.Skip();
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteStartElement("Lookups");
            _lookups.WriteXml(writer);
            writer.WriteEndElement();
        }
    }
}
