using System.Collections.Generic;
using System.Linq;
using Cosmos.Questionare;
using Xunit;

namespace CalsaRo.Tests.Engine
{
    [Collection(SmartCore.SmartCoreDatabase.Name)]
    public class RulesTests
    {
        [Fact]
        public void ConditionalRuleBranchesIntoTheSubStepAndTheBranchEndsInTheNextStep()
        {
            var wf = EngineData.Load();
            wf.AnswerKitchen("No");
            wf.Next();
            Assert.Equal("Deep clean", wf.CurrentStep.Name);

            wf.Question<FreeTextQuestionareQuestion>("Deep clean done").ProposedAnswer = "Ovens";
            wf.Next();
            Assert.Equal("Delivery", wf.CurrentStep.Name);

            // Back reopens the branch; leaving it again carries on after the rule, not into it.
            wf.Back();
            Assert.Equal("Deep clean", wf.CurrentStep.Name);
            wf.Next();
            Assert.Equal("Delivery", wf.CurrentStep.Name);
        }

        [Fact]
        public void ValidationHandlerGetsTheFailedValidatorsMessages()
        {
            var wf = EngineData.Load();
            var messages = new List<string>();
            // As MvvmCrossWorkflowManager.HandleValidation: any failure cancels the move.
            wf.Validation += (s, e) =>
            {
                messages.AddRange(e.FailureResults.Select(r => r.Question.Name + ": " + r.Message));
                e.Cancel = e.FailureResults.Count > 0;
            };

            wf.Question<FreeTextQuestionareQuestion>("Staff on shift").ProposedAnswer = "0";
            wf.Next();

            Assert.Equal("Kitchen", wf.CurrentStep.Name);
            Assert.Equal(new[] { "Kitchen clean: An answer is required", "Staff on shift: Specified value is below minimum allowed value" }, messages);
        }
    }
}
