/*
 * A workflow rule whose only stage is Run; it returns a successful result for any workflow and any
 * stage.
 */
using System.Xml.Serialization;

using Cosmos.Questionare.Interfaces;

namespace Cosmos.Questionare
{
    public class QuestionareWorkFlowAlwaysTrueStepRule : QuestionareWorkFlowRule
    {
        public QuestionareWorkFlowAlwaysTrueStepRule()
        {
            _stage = WorkFlowRuleStage.Run;
        }

        public override QuestionareWorkFlowRuleResult Run(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage)
        {
            return new QuestionareWorkFlowRuleResult (true);
        }
    }
}
