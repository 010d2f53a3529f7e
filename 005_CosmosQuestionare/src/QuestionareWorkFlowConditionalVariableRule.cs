/*
 * Decides a workflow condition by resolving a named variable in the questionnaire and testing its
 * answer against each configured value with the chosen comparison. Run finds the questionnaire,
 * resolves the variable and picks the test. Compare applies that test to every value, combining
 * the results with AND or OR and stopping at the first result that settles it. Only the variable
 * name is read and written here; the rest of the rule is handled by the base class.
 */
using System.Xml;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Rule comparing a variable, found by its dotted name, with one or more values, combined by
    /// AND or OR like the question rule.
    /// </summary>
    public class QuestionareWorkFlowConditionalVariableRule : QuestionareWorkFlowConditionalStepRule
    {
        protected string _variableName;

        /// <summary>
        /// No values passes; a variable that does not resolve fails.
        /// </summary>
        public override QuestionareWorkFlowRuleResult Run(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage)
        {
            if (_values == null || _values.Length == 0)
            {
                return new QuestionareWorkFlowRuleResult(true);
            }
            // The rule's own questionnaire is used when it is set, otherwise the current step's.
            // With neither, the variable cannot resolve and the rule fails.
            IQuestionare questionare = Questionare ?? (inWorkFlow.HasCurrentStep ? inWorkFlow.CurrentStep.Questionare : null);
            IVariable variable = questionare == null ? null : questionare.VariableManager.ResolveVariableName(_variableName);
            if (variable == null)
            {
                return new QuestionareWorkFlowRuleResult(false, "Variable could not be found");
            }

            bool ret = false;
            switch (_operatorType)
            {
                case ConditionalStepRuleComparisonType.Equals:
                    ret = Compare(v => variable.IsAnswerEqualTo(v, false));
                    break;
                case ConditionalStepRuleComparisonType.NotEqualTo:
                    // The negation covers the combined result. With OR, values ["A", "B"] and
                    // answer "A" make Compare true, so NotEqualTo fails; it passes only when the
                    // answer equals none of the values.
                    ret = !Compare(v => variable.IsAnswerEqualTo(v, false));
                    break;
                case ConditionalStepRuleComparisonType.LessThan:
                    ret = Compare(v => variable.IsAnswerLessThan(v, false));
                    break;
                case ConditionalStepRuleComparisonType.GreaterThan:
                    ret = Compare(v => variable.IsAnswerGreaterThan(v, false));
                    break;
                case ConditionalStepRuleComparisonType.LessThanOrEqualTo:
                    ret = Compare(v => variable.IsAnswerLessThan(v, false) || variable.IsAnswerEqualTo(v, false));
                    break;
                case ConditionalStepRuleComparisonType.GreaterThanOrEqualTo:
                    ret = Compare(v => variable.IsAnswerGreaterThan(v, false) || variable.IsAnswerEqualTo(v, false));
                    break;
            }
            return new QuestionareWorkFlowRuleResult(ret);
        }

        private bool Compare(System.Func<string, bool> inTest)
        {
            foreach (string value in _values)
            {
                bool bval = inTest(ParseAndReplaceVariables(value.Trim(), false));
                // AND stops at the first false and OR at the first true. If the loop ends, AND has
                // seen only trues and OR only falses, so returning _useAnd gives the right answer
                // in both cases.
                if (_useAnd && !bval)
                {
                    return false;
                }
                if (!_useAnd && bval)
                {
                    return true;
                }
            }
            return _useAnd;
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            _variableName = reader.GetAttribute("VariableName");
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            if (_variableName != null)
            {
                writer.WriteAttributeString("VariableName", _variableName);
            }
        }
    }
}
