/*
 * Moves the workflow to the step StepId during the Run stage. It first searches below the current
 * step. On a hit, it asks the workflow to add a nested workflow over that step's sibling list,
 * starting at the step. Otherwise it looks the id up in the workflow's own Steps and makes that
 * step current. The result tells the caller which way the workflow moved.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Goes to the step StepId. A step below the current one opens a branch of its list, which
    /// ends back here; a step of the current list is simply made current.
    /// </summary>
    public class GotoSubStepAction : QuestionareWorkFlowAction
    {
        public GotoSubStepAction()
        {
            _stage = WorkFlowRuleStage.Run;
        }

        public Guid StepId { get; set; }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            QuestionareWorkFlowActionResult failed = new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.Failed };
            // Both lookups start from the current step, so without one the action fails at once.
            if (!inWorkFlow.HasCurrentStep)
            {
                return failed;
            }
            SearchForStepResult found = inWorkFlow.CurrentStep.SearchForStep(StepId);
            if (found != null)
            {
                // AddWorkFlow receives the parent's whole step list plus the starting step; if it
                // refuses, nothing moves and Failed is returned.
                if (!inWorkFlow.AddWorkFlow(found.ParentStep.Steps, found.Step))
                {
                    return failed;
                }
                return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.WorkFlowForwards };
            }
            QuestionareStep step;
            if (!inWorkFlow.Steps.TryGetValue(StepId, out step))
            {
                return failed;
            }
            // Direction comes from step indexes: from index 3, a target at 5 is forwards and one
            // at 1 is backwards; a target at the same index counts as backwards.
            bool forwards = step.Index > inWorkFlow.CurrentStep.Index;
            inWorkFlow.CurrentStep = step;
            return new QuestionareWorkFlowActionResult { ActionTaken = forwards ? QuestionareWorkFlowActionTaken.WorkFlowForwards : QuestionareWorkFlowActionTaken.WorkFlowBackwards };
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("StepId");
            if (!string.IsNullOrEmpty(value))
            {
                StepId = new Guid(value);
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("StepId", StepId.ToString());
        }
    }
}
