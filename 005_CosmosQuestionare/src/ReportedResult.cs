/*
 * Holds the outcome of a questionnaire, step or question: dates, counts, scores, categories and
 * answer status, plus child results that form a tree. FindResult searches that tree by source
 * element id. Everything is written as attributes, with child results as nested ReadedResult
 * elements. Helpers read them back, turning a missing or empty attribute into null, zero or
 * Guid.Empty. Dates and numbers use invariant culture and fixed formats, so text written on one
 * machine parses on another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    /// <summary>
    /// The scores and counts worked out for a questionnaire, step or question, with the reports of
    /// its children. ReadXml leaves the reader on the element's last node (its end tag, or the
    /// element itself when empty), so callers move past it.
    /// </summary>
    [Serializable]
    public class ReportedResult : IReportedResult, IXmlSerializable
    {
        /// <summary>
        /// Local dates use this day-first pattern, while the Utc dates use the standard "u"
        /// pattern. Each pair must be read with the pattern it was written with, because ParseExact
        /// accepts no other.
        /// </summary>
        private const string DateFormat = "dd/MM/yyyy HH:mm:ss";

        public ReportedResult()
        {
            // Every result gets a fresh Id, which ReadXml keeps when the attribute is missing.
            Id = Guid.NewGuid();
            Reports = new List<IReportedResult>();
        }

        public Guid Id { get; set; }
        public Guid SourceElementId { get; set; }
        public Guid? ParentId { get; set; }
        public DateTime? DateStarted { get; set; }
        public DateTime? DateFinished { get; set; }
        public DateTime? DateStartedUtc { get; set; }
        public DateTime? DateFinishedUtc { get; set; }
        public int NumberOfQuestionsPassed { get; set; }
        public int NumberOfQuestionsFailed { get; set; }
        public int TotalNumberOfQuestions { get; set; }
        public int TotalNumberOfQuestionsAnswered { get; set; }
        public ResultType Type { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public string QuestionType { get; set; }
        public string PlatformAnsweredOn { get; set; }
        public string AnswerSource { get; set; }
        public decimal TotalScore { get; set; }
        public decimal TotalPossibleScore { get; set; }
        public string ScoringCategory { get; set; }
        public int ReportingCategory { get; set; }
        public QuestionareQuestionAnswerStatus AnswerStatus { get; set; }
        public List<IReportedResult> Reports { get; private set; }

        /// <summary>
        /// Searches depth-first, checking this result before its children in list order, and
        /// returns the first match or null. It matches SourceElementId, not Id, so searching for
        /// Guid.Empty finds the first result whose source was never set.
        /// </summary>
        public IReportedResult FindResult(Guid inId)
        {
            if (SourceElementId == inId)
            {
                return this;
            }
            foreach (IReportedResult report in Reports)
            {
                IReportedResult found = report.FindResult(inId);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads all attributes while the reader is still on the start tag, because GetAttribute
        /// reads the attributes of the current element.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            Id = ReadGuid(reader, "Id") ?? Id;
            SourceElementId = ReadGuid(reader, "SourceElementId") ?? Guid.Empty;
            ParentId = ReadGuid(reader, "ParentId");
            DateStarted = ReadDate(reader, "DateStarted", DateFormat);
            DateFinished = ReadDate(reader, "DateFinished", DateFormat);
            DateStartedUtc = ReadDate(reader, "DateStartedUtc", "u");
            DateFinishedUtc = ReadDate(reader, "DateFinishedUtc", "u");
            NumberOfQuestionsPassed = ReadInt(reader, "NumberOfQuestionsPassed");
            NumberOfQuestionsFailed = ReadInt(reader, "NumberOfQuestionsFailed");
            TotalNumberOfQuestions = ReadInt(reader, "TotalNumberOfQuestions");
            TotalNumberOfQuestionsAnswered = ReadInt(reader, "TotalNumberOfQuestionsAnswered");
            // Missing enum values read as 0, the same as an absent count.
            Type = (ResultType)ReadInt(reader, "Type");
            Name = reader.GetAttribute("Name");
            Description = reader.GetAttribute("Description");
            Value = reader.GetAttribute("Value");
            QuestionType = reader.GetAttribute("QuestionType");
            // The attribute is named Platform, not PlatformAnsweredOn, and WriteXml uses the same
            // name.
            PlatformAnsweredOn = reader.GetAttribute("Platform");
            AnswerSource = reader.GetAttribute("AnswerSource");
            TotalScore = ReadDecimal(reader, "TotalScore");
            TotalPossibleScore = ReadDecimal(reader, "TotalPossibleScore");
            ScoringCategory = reader.GetAttribute("ScoringCategory");
            ReportingCategory = ReadInt(reader, "ReportingCategory");
            AnswerStatus = (QuestionareQuestionAnswerStatus)ReadInt(reader, "AnswerStatus");

            // An empty element has no children and is itself its last node, so the reader stays on
            // it.
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.Read();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "ReportedResult")
                {
                    ReportedResult report = new ReportedResult();
                    // The child's ReadXml stops on its own end tag, or on itself when empty, so
                    // the Read after it moves to the next sibling. Without that Read, the loop
                    // would take the child's end tag as this element's and stop early.
                    report.ReadXml(reader);
                    Reports.Add(report);
                    reader.Read();
                }
                else
                {
                    // Text, whitespace and other elements are skipped. The loop ends on this
                    // element's end tag, which is left for the caller.
                    reader.Skip();
                }
            }
        }

        /// <summary>
        /// Writes attributes and child elements only. The caller opens and closes the enclosing
        /// element, just as this method does for each child.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("Id", Id.ToString());
            writer.WriteAttributeString("SourceElementId", SourceElementId.ToString());
            // Null values are left out rather than written empty, and the reader turns a missing
            // attribute back into null.
            if (ParentId.HasValue)
            {
                writer.WriteAttributeString("ParentId", ParentId.Value.ToString());
            }
            WriteDate(writer, "DateStarted", DateStarted, DateFormat);
            WriteDate(writer, "DateFinished", DateFinished, DateFormat);
            WriteDate(writer, "DateStartedUtc", DateStartedUtc, "u");
            WriteDate(writer, "DateFinishedUtc", DateFinishedUtc, "u");
            writer.WriteAttributeString("NumberOfQuestionsPassed", NumberOfQuestionsPassed.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("NumberOfQuestionsFailed", NumberOfQuestionsFailed.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("TotalNumberOfQuestions", TotalNumberOfQuestions.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("TotalNumberOfQuestionsAnswered", TotalNumberOfQuestionsAnswered.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Type", ((int)Type).ToString());
            WriteText(writer, "Name", Name);
            WriteText(writer, "Description", Description);
            WriteText(writer, "Value", Value);
            WriteText(writer, "QuestionType", QuestionType);
            WriteText(writer, "Platform", PlatformAnsweredOn);
            WriteText(writer, "AnswerSource", AnswerSource);
            // Invariant culture keeps the decimal point, so 12.5 is written as "12.5" whatever the
            // machine's culture, and ReadDecimal parses it back the same way.
            writer.WriteAttributeString("TotalScore", TotalScore.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("TotalPossibleScore", TotalPossibleScore.ToString(CultureInfo.InvariantCulture));
            WriteText(writer, "ScoringCategory", ScoringCategory);
            writer.WriteAttributeString("ReportingCategory", ReportingCategory.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("AnswerStatus", ((int)AnswerStatus).ToString());
            foreach (IReportedResult report in Reports)
            {
                writer.WriteStartElement("ReportedResult");
                report.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        private static Guid? ReadGuid(XmlReader reader, string inName)
        {
            string value = reader.GetAttribute(inName);
            // An empty attribute counts as missing; a non-empty value that is not a valid Guid
            // throws.
            return string.IsNullOrEmpty(value) ? (Guid?)null : new Guid(value);
        }

        private static DateTime? ReadDate(XmlReader reader, string inName, string inFormat)
        {
            string value = reader.GetAttribute(inName);
            return string.IsNullOrEmpty(value) ? (DateTime?)null : DateTime.ParseExact(value, inFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing or empty attribute reads as 0, here and in ReadDecimal, so counts, scores and
        /// enum values absent from the XML all default to zero.
        /// </summary>
        private static int ReadInt(XmlReader reader, string inName)
        {
            string value = reader.GetAttribute(inName);
            return string.IsNullOrEmpty(value) ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
        }

        private static decimal ReadDecimal(XmlReader reader, string inName)
        {
            string value = reader.GetAttribute(inName);
            return string.IsNullOrEmpty(value) ? 0 : decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        private static void WriteDate(XmlWriter writer, string inName, DateTime? inValue, string inFormat)
        {
            if (inValue.HasValue)
            {
                writer.WriteAttributeString(inName, inValue.Value.ToString(inFormat, CultureInfo.InvariantCulture));
            }
        }

        private static void WriteText(XmlWriter writer, string inName, string inValue)
        {
            if (inValue != null)
            {
                writer.WriteAttributeString(inName, inValue);
            }
        }

        #endregion
    }
}
