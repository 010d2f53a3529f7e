using System;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Base of the rules a workflow controller checks; a rule is run only in its Stages.
    /// </summary>
    public abstract class QuestionareWorkFlowRule : IndexDictionaryItemBase, IQuestionareWorkFlowRule
    {
        protected WorkFlowRuleStage _stage;

        public QuestionareWorkFlowRule()
        {
            Name = Id.ToString();
            _stage = WorkFlowRuleStage.PreRun | WorkFlowRuleStage.Run | WorkFlowRuleStage.PostRun;
        }

        public QuestionareWorkFlowRule(string inName)
            : this()
        {
            Name = inName;
        }

        public WorkFlowRuleStage Stages
        {
            get { return _stage; }
        }

        public abstract QuestionareWorkFlowRuleResult Run(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage);
    }
}
