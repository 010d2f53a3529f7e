/*
 * Maps a score to category text through bands whose ends may be open. ScoreLookupList holds the
 * bands and acts as its own factory, so every band is read and written as a Lookup element. Its
 * From, To and Text attributes round-trip, with the numbers in invariant culture.
 */
using System.Globalization;
using System.Xml;

namespace Cosmos.Questionare.QuestionareResults
{
    /// <summary>
    /// One band of scores, From to To inclusive (either end may be open), and the category text
    /// reported for a score inside it.
    /// </summary>
    public class ScoreLookup : IndexDictionaryItemBase
    {
        public ScoreLookup()
        {
            Name = Id.ToString();
        }

        public decimal? From { get; set; }
        public decimal? To { get; set; }
        public string Text { get; set; }

        public bool Contains(decimal inScore)
        {
            // Both ends are inclusive: with From 10 and To 20, a score of 20 is inside and 20.5 is
            // not. A band with neither end contains every score.
            return (From == null || inScore >= From.Value) && (To == null || inScore <= To.Value);
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            decimal value;
            if (Utils.ParseDecimal(reader.GetAttribute("From"), out value))
                From = value;
            if (Utils.ParseDecimal(reader.GetAttribute("To"), out value))
                To = value;
            Text = reader.GetAttribute("Text");
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            // A missing bound is left out of the XML rather than written empty, so on reading it
            // stays null and the band stays open at that end.
            if (From != null)
                writer.WriteAttributeString("From", From.Value.ToString(CultureInfo.InvariantCulture));
            if (To != null)
                writer.WriteAttributeString("To", To.Value.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Text", Text);
        }
    }

    public class ScoreLookupList : IndexedDictionary<ScoreLookup>, IIndexedDictionaryItemFactory<ScoreLookup>
    {
        public ScoreLookupList()
        {
            Factory = this;
        }

        public ScoreLookup CreateInstance(string inTypeName)
        {
            return new ScoreLookup();
        }

        public bool CanCreateInstance(string inTypeName)
        {
            return inTypeName == "Lookup";
        }

        public string GetTypeName(ScoreLookup inInstance)
        {
            return "Lookup";
        }
    }
}
