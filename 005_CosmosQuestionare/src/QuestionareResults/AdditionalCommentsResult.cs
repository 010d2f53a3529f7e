/*
 * Keeps free-text comments keyed by Guid in a questionnaire result, next to the activated question
 * ids it inherits from the base class. AddToQuestionare and FindAdditionalCommentsResults both
 * scan the questionnaire's Results for an instance of this type, and AddToQuestionare adds a new
 * one only when that scan finds none. WriteXml adds an AdditionalComments element with one Comment
 * per entry after the base output, and DoReadXml walks those elements back in the same order.
 * GetActivatedQuestions turns the stored ids into question objects from the workflow's activated
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

namespace Cosmos.Questionare.QuestionareResults
{
    public class AdditionalCommentsResult : ActivatedByQyestionsQuestionareResult
    {
        public AdditionalCommentsResult()
            : base()
        {
            this._resultType = AdditionalCommentsResult.ResultType;

            this.AdditionalComments = new Dictionary<Guid, string>();
        }

        public AdditionalCommentsResult(string inName)
            : this()
        {
            this.Name = inName;
            this.AdditionalComments = new Dictionary<Guid, string>();
        }

        public Dictionary<Guid, string> AdditionalComments { get; set; }

        public static string ResultType = "AdditionalCommentsResult";

        /// <summary>
        /// Adds the AdditionalCommentsResult to the given questionare,
        /// unless the questionare already contains one
        /// </summary>
        /// <param name="inQuestionare"></param>
        public static void AddToQuestionare(IQuestionare inQuestionare)
        {
            bool alreadyExists = false;

            // Any result whose runtime type is AdditionalCommentsResult or a subclass of it counts
            // as a match, so this method never adds a second instance.
            foreach (QuestionareResult result in inQuestionare.Results.Values)
            {
                if (result is AdditionalCommentsResult)
                {
                    alreadyExists = true;

                    break;
                }
            }

            if (alreadyExists == false)
            {
                inQuestionare.Results.Add(new AdditionalCommentsResult());
            }
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);

            // Moves off the node the base reader left. If the next node is not the
            // AdditionalComments element, the method returns and the dictionary stays as the
            // constructor made it.
            reader.Read();

            if (reader.Name != "AdditionalComments")
                return;

            reader.Read();

            while (reader.Name == "Comment")
            {
                // The Id attribute is read while the reader is on the Comment start tag. Read then
                // steps into the CDATA that WriteXml wrote, and ReadContentAsString consumes that
                // text, leaving the reader on the Comment end tag. A repeated Id makes
                // Dictionary.Add throw.
                Guid id = new Guid(reader.GetAttribute("Id"));

                reader.Read();

                string comment = reader.ReadContentAsString();

                this.AdditionalComments.Add(id, comment);

                // Steps past the Comment end tag to either the next Comment or the closing
                // AdditionalComments tag, which ends the loop.
                reader.Read();
            }

            if (reader.Name == "AdditionalComments")
                reader.Read();
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);

            writer.WriteStartElement("AdditionalComments");

            foreach (KeyValuePair<Guid, string> activatedQuestion in this.AdditionalComments)
            {
                writer.WriteStartElement("Comment");

                writer.WriteAttributeString("Id", activatedQuestion.Key.ToString());

                // The comment text is written as CDATA so that markup characters in it keep their
                // written form.
                writer.WriteCData(activatedQuestion.Value);

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns the first AdditionalCommentsResult in the enumeration order of Results, or null
        /// when there is none.
        /// </summary>
        public static AdditionalCommentsResult FindAdditionalCommentsResults(IQuestionare inQuestionare)
        {
            foreach (IQuestionareResult result in inQuestionare.Results.Values)
            {
                if (result is AdditionalCommentsResult)
                {
                    return result as AdditionalCommentsResult;
                }
            }

            return null;
        }

        /// <summary>
        /// The workflow must be a QuestionareWorkFlow or the cast throws. Questions are returned in
        /// step order and then in the order of each step's Questions. Only questions whose Id is in
        /// ActivatedQuestionIds are returned, so ids of questions outside the activated steps are
        /// left out.
        /// </summary>
        public static IList<IQuestionareQuestion> GetActivatedQuestions(AdditionalCommentsResult inResult, IQuestionareWorkFlow inWorkFlow)
        {
            List<QuestionareStep> steps = ((QuestionareWorkFlow)inWorkFlow).GetActivatedSteps();

            List<IQuestionareQuestion> activatedQuestions = new List<IQuestionareQuestion>();

            foreach (QuestionareStep step in steps)
            {
                foreach (IQuestionareQuestion question in step.Questions.Values)
                {
                    if (inResult.ActivatedQuestionIds.Contains(question.Id))
                    {
                        activatedQuestions.Add(question);
                    }
                }
            }

            return activatedQuestions;
        }
    }
}
