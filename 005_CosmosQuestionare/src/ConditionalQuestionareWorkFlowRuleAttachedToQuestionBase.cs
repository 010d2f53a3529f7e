/*
 * Reads and writes the attached question's Id, the comparison operator and the UseAnd flag as XML
 * attributes. Reading leaves a field unchanged when its attribute is missing or empty. The three
 * values are written as text that the read parses back.
 */
using System;
using System.Xml;

namespace Cosmos.Questionare
{
    /// <summary>
    /// A rule that looks at one question, by its Id, with a comparison operator and whether all
    /// its values (UseAnd) or any one must match.
    /// </summary>
    public abstract class ConditionalQuestionareWorkFlowRuleAttachedToQuestionBase : QuestionareWorkFlowRule
    {
        protected Guid _attachedToQuestion;
        protected ConditionalStepRuleComparisonType _operatorType;
        protected bool _useAnd;

        public ConditionalQuestionareWorkFlowRuleAttachedToQuestionBase()
        {
        }

        public ConditionalQuestionareWorkFlowRuleAttachedToQuestionBase(string inName)
            : base(inName)
        {
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("AttachedToQuestion");
            if (!string.IsNullOrEmpty(value))
            {
                _attachedToQuestion = new Guid(value);
            }
            value = reader.GetAttribute("Operator");
            if (!string.IsNullOrEmpty(value))
            {
                // Stored as the enum's number.
                _operatorType = (ConditionalStepRuleComparisonType)int.Parse(value);
            }
            value = reader.GetAttribute("UseAnd");
            if (!string.IsNullOrEmpty(value))
            {
                // bool.Parse accepts the "True" or "False" that WriteXml writes, in any case, and
                // throws on other text.
                _useAnd = bool.Parse(value);
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("AttachedToQuestion", _attachedToQuestion.ToString());
            writer.WriteAttributeString("Operator", ((int)_operatorType).ToString());
            writer.WriteAttributeString("UseAnd", _useAnd.ToString());
        }
    }
}
