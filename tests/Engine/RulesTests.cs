/*
 * Exercises the workflow's rules: a conditional answer that branches into a sub-step and back out,
 * and a Validation handler that cancels the move and collects messages. It also checks the XML
 * round trip of an IncludeFollowupQuestionareResult. Each workflow test loads its own copy through
 * EngineData.
 */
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
            // Answering "No" makes the rule open the Kitchen step's "Deep clean" sub-step instead
            // of Delivery.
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
                // Setting Cancel keeps the workflow on the current step; with no failures the move
                // goes ahead.
                e.Cancel = e.FailureResults.Count > 0;
            };

            // Kitchen clean is left unanswered, so two validators fail: the required answer and
            // the minimum on Staff on shift.
            wf.Question<FreeTextQuestionareQuestion>("Staff on shift").ProposedAnswer = "0";
            wf.Next();

            Assert.Equal("Kitchen", wf.CurrentStep.Name);
            // The messages arrive in the order of the questions within the step.
            Assert.Equal(new[] { "Kitchen clean: An answer is required", "Staff on shift: Specified value is below minimum allowed value" }, messages);
        }

        [Fact]
        public void AFollowUpResultKeepsItsChecklistsAndTypeThroughXml()
        {
            var result = new Cosmos.Questionare.QuestionareResults.IncludeFollowupQuestionareResult("Follow up") { FollowUpType = 2 };
            result.AddActivatedChecklistId(3);
            result.AddActivatedChecklistId(7);
            var text = new System.Text.StringBuilder();
            // The writer is disposed before the text is read, so its buffered output has been
            // flushed into the StringBuilder.
            using (var writer = System.Xml.XmlWriter.Create(text))
            {
                writer.WriteStartElement("Result");
                result.WriteXml(writer);
                writer.WriteEndElement();
            }
            var read = new Cosmos.Questionare.QuestionareResults.IncludeFollowupQuestionareResult();
            read.ReadXml(System.Xml.XmlReader.Create(new System.IO.StringReader(text.ToString())));
            // Only checklist ids were added, yet the result reads back as activated.
            Assert.True(read.Activated);
            Assert.Equal(new[] { 3, 7 }, read.ActivatedChecklistIds);
            Assert.Equal(2, read.FollowUpType);
        }
    }
}
