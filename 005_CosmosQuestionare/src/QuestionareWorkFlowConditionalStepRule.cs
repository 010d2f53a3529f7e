/*
 * A workflow rule that compares the answer of the question it is attached to against a list of
 * configured values. The values are stored comma-separated in the Values XML attribute, and each
 * one is trimmed and has questionnaire variables replaced before comparison. Run finds the
 * question in the workflow's current step by key or, failing that, by resource id. It then applies
 * the chosen operator, combines the per-value results with AND or OR, and returns the outcome with
 * the question attached as result data.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using Cosmos.Questionare.Interfaces;

namespace Cosmos.Questionare
{
    public class QuestionareWorkFlowConditionalStepRule : ConditionalQuestionareWorkFlowRuleAttachedToQuestionBase
    {
        /// <summary>
        /// Comparison values. A null or empty array makes Run succeed unconditionally.
        /// </summary>
        protected string[] _values;

        /// <summary>
        /// Constructor
        /// </summary>
        public QuestionareWorkFlowConditionalStepRule() : base()
        {
        }

        public QuestionareWorkFlowConditionalStepRule(string inName)
            :base(inName)
        {
        }

        public string[] Values
        {
            get
            {
                return _values;
            }
            set
            {
                _values = value;
                RaisePropertyChangedEvent("Values");
            }
        }

        /// <summary>
        /// Joins the values with commas, so ["1","2"] gives "1,2", and returns an empty string when
        /// there are none. The setter splits on commas without trimming; trimming happens at
        /// comparison time.
        /// </summary>
        public string ValuesAsString
        {
            get
            {
                if (_values == null || _values.Length == 0)
                {
                    return string.Empty;
                }
                string ret = "";
                foreach (string v in _values)
                {
                    ret += v + ",";
                }
                ret = ret.TrimEnd(',');
                return ret;
            }
            set
            {
                _values = value.Split(',');
            }
        }

        #region Serialization
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            // The attribute is omitted when there are no values, so reading it back leaves _values
            // null.
            if (_values != null && _values.Length > 0)
            {
                writer.WriteAttributeString("Values", ValuesAsString);
            }
        }

        protected override void DoReadXml(System.Xml.XmlReader reader)
        {
            base.DoReadXml(reader);
            SerializationContext context = SerializationContext.GetContext(reader);
            if (context != null)
            {
                Questionare = context.Questionare;
            }
            string valueStr = reader.GetAttribute("Values");
            if (!string.IsNullOrEmpty(valueStr))
            {
                ValuesAsString = valueStr;
            }
        }



        #endregion

        public IQuestionare Questionare { get; set; }

        public override QuestionareWorkFlowRuleResult Run(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage)
        {
            if (_values == null || _values.Length == 0)
            {
                return new QuestionareWorkFlowRuleResult(true);
            }


            //first search for questions in the current step
            QuestionareQuestion question = null;
            // Looks the question up by key first. When there is no current step, or no question
            // under that key, every question sharing the resource id is fetched and the first one
            // is used.
            if (!inWorkFlow.HasCurrentStep || !inWorkFlow.CurrentStep.Questions.TryGetValue(_attachedToQuestion, out question))
            {
                //now search for questions using the same resourceId
                System.Collections.Generic.List<QuestionareQuestion> results = null;
                if (!inWorkFlow.HasCurrentStep || !inWorkFlow.CurrentStep.Questions.TryGetValueByResourceId(_attachedToQuestion, out results))
                {
                    // An unresolvable question counts as success, with a message saying why.
                    return new QuestionareWorkFlowRuleResult(true, "Question could not be found");
                }
                question = results[0];
            }

            bool ret = false;
            // The combined operators call both helpers, each with the same AND/OR rule. For
            // example, LessThanOrEqualTo under OR with values 3 and 5 succeeds when the answer is
            // below or equal to either value. An operator not listed leaves the result false.
            switch (_operatorType)
            {
                case ConditionalStepRuleComparisonType.Equals:
                    ret = IsEqual(question, inStage);
                    break;

                case ConditionalStepRuleComparisonType.NotEqualTo:
                    ret = !IsEqual(question, inStage);
                    break;

                case ConditionalStepRuleComparisonType.LessThan:
                    ret = IsLessThan(question, inStage);
                    break;

                case ConditionalStepRuleComparisonType.GreaterThan:
                    ret = IsGreaterThan(question, inStage);
                    break;

                case ConditionalStepRuleComparisonType.LessThanOrEqualTo:
                    ret = IsLessThan(question, inStage) || IsEqual(question, inStage);
                    break;

                case ConditionalStepRuleComparisonType.GreaterThanOrEqualTo:
                    ret = IsGreaterThan(question, inStage)  || IsEqual(question, inStage);
                    break;

            }
            QuestionareWorkFlowConditionalStepRuleResultData data = new QuestionareWorkFlowConditionalStepRuleResultData()
            {
                Question = question
            };
            return new QuestionareWorkFlowRuleResult(ret) { Data = data };
        }


        /// <summary>
        /// Without a questionnaire, the value is compared as written.
        /// </summary>
        protected string ParseAndReplaceVariables(string inString, bool retainVariableIfNotFound)
        {
            if (Questionare == null)
            {
                return inString;
            }
            return Questionare.VariableManager.ParseAndReplaceVariables(inString, retainVariableIfNotFound);
        }


        /// <summary>
        /// Under _useAnd every value must match, so the first mismatch returns false. Otherwise any
        /// match returns true. After the loop the result falls back to _useAnd, giving true for AND
        /// when all values match and false for OR when none does. For example, values "a","b" with
        /// answer "a" give true under OR and false under AND. The last argument tells the question
        /// whether the stage is Run.
        /// </summary>
        protected bool IsEqual(QuestionareQuestion inQuestion, WorkFlowRuleStage inStage)
        {
            foreach (string value in _values)
            {
                bool bval = inQuestion.IsAnswerEqualTo(ParseAndReplaceVariables(value.Trim(), false), inStage == WorkFlowRuleStage.Run);
                if (_useAnd)
                {
                    if (!bval)
                    {
                        return false;
                    }
                }
                else
                {
                    if (bval)
                    {
                        return true;
                    }
                }
            }
            return _useAnd;
        }

        /// <summary>
        /// Uses the same AND/OR combination as IsEqual, applied to the less-than test on each
        /// value.
        /// </summary>
        protected bool IsLessThan(QuestionareQuestion inQuestion, WorkFlowRuleStage inStage)
        {
            foreach (string value in _values)
            {
                bool bval = inQuestion.IsAnswerLessThan(ParseAndReplaceVariables(value.Trim(), false), inStage == WorkFlowRuleStage.Run);
                if (_useAnd)
                {
                    if (!bval)
                    {
                        return false;
                    }
                }
                else
                {
                    if (bval)
                    {
                        return true;
                    }
                }
            }
            return _useAnd;
        }

        /// <summary>
        /// Uses the same AND/OR combination as IsEqual, applied to the greater-than test on each
        /// value.
        /// </summary>
        protected bool IsGreaterThan(QuestionareQuestion inQuestion, WorkFlowRuleStage inStage)
        {
            foreach (string value in _values)
            {
                bool bval = inQuestion.IsAnswerGreaterThan(ParseAndReplaceVariables(value.Trim(), false), inStage == WorkFlowRuleStage.Run);
                if (_useAnd)
                {
                    if (!bval)
                    {
                        return false;
                    }
                }
                else
                {
                    if (bval)
                    {
                        return true;
                    }
                }
            }
            return _useAnd;
        }

    }
}
