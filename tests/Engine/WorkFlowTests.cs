/*
 * Tests the questionnaire engine against the opening XML: what loads, and how Next and Back move
 * between steps and commit or uncommit answers. It also checks how finishing scores the answers
 * and fires results, and that Write then Read reproduces the same XML. Each test works on its own
 * workflow from EngineData.Load, answering through its Answer helpers and moving with Next and
 * Back.
 */
using System.Collections.Generic;
using System.Linq;
using Cosmos.Questionare;
using Cosmos.Questionare.QuestionareResults;
using Xunit;

namespace CalsaRo.Tests.Engine
{
    // The service locator is global: these run apart from the other tests that point it elsewhere.
    [Collection(SmartCore.SmartCoreDatabase.Name)]
    public class WorkFlowTests
    {
        [Fact]
        public void QuestionnaireFromTheServerLoads()
        {
            var wf = EngineData.Load();

            Assert.Equal(new[] { "Kitchen", "Delivery", "Units" }, wf.Steps.Values.Select(s => s.Name));
            Assert.Equal("Kitchen", wf.CurrentStep.Name);
            // "Deep clean" is a sub-step of Kitchen, not a top-level step, so it is reached only
            // through a rule.
            Assert.Equal(new[] { "Deep clean" }, wf.Steps["Kitchen"].Steps.Values.Select(s => s.Name));
            // AllSteps yields Kitchen's three questions, then its sub-step's, then the later
            // steps'. So the second FreeTextQuestion is "Deep clean done".
            Assert.Equal(new[] { "MultiChoiceQuestion", "FreeTextQuestion", "MultiAnswerMultiChoiceQuestion", "FreeTextQuestion", "DateTimeQuestion", "TempProbeQuestion", "IncludeChecklists" },
                wf.Questionare.AllSteps().SelectMany(s => s.Questions.Values).Select(q => AvailableQuestionManager.Current.GetUniqueIdForType(q.GetType())));
            Assert.Equal("Is the kitchen at High Street clean?", wf.Question<QuestionareQuestion>("Kitchen clean").DisplayText);
            Assert.Equal(4, wf.Question<IncludeChecklistQuestionareQuestion>("Unit checks").Items.Values.Single().QuestionareTemplateId);
            Assert.Equal(new[] { typeof(ScoreLookupManager), typeof(SendCommunicationResult), typeof(DynamicFollowUpQuestionare), typeof(AdditionalCommentsResult) }, wf.Results.Values.Select(r => r.GetType()));
        }

        [Fact]
        public void NextRefusesAnInvalidStepAndMovesOnFromAValidOne()
        {
            var wf = EngineData.Load();
            var moves = new List<WorkFlowChangedType>();
            wf.Changed += (s, e) => moves.Add(e.ChangeType);

            // Nothing is answered yet and no Validation handler is attached. The move is refused
            // and raises no Changed event, as the single Forward below shows.
            wf.Next();
            Assert.Equal("Kitchen", wf.CurrentStep.Name);

            wf.AnswerKitchen();
            wf.Next();
            Assert.Equal("Delivery", wf.CurrentStep.Name);
            Assert.Equal(new[] { WorkFlowChangedType.Forward }, moves);
            // After a successful Next, the proposed answer has been committed into Answer.
            Assert.Equal("Yes", wf.Question<MultiChoiceQuestionareQuestion>("Kitchen clean").Answer.Value);
            Assert.Equal("Floors", wf.Question<MultiAnswerQuestionareQuestion>("Cleaning done").AnswerAsString);
        }

        [Fact]
        public void BackReturnsToThePreviousStepAndUncommitsItsAnswers()
        {
            var wf = EngineData.Load();
            wf.AnswerKitchen();
            wf.Next();
            wf.AnswerDelivery("3");

            // Back uncommits the answers of the step it returns to but keeps their proposed
            // values. The step being left loses its proposed answer: the "3" given for Chiller
            // temp becomes "".
            wf.Back();

            Assert.Equal("Kitchen", wf.CurrentStep.Name);
            var kitchenClean = wf.Question<MultiChoiceQuestionareQuestion>("Kitchen clean");
            Assert.Null(kitchenClean.Answer);
            Assert.Equal("Yes", kitchenClean.ProposedAnswer.Value);
            Assert.Equal("", wf.Question<TemperatureProbeQuestionareQuestion>("Chiller temp").ProposedAnswer);
        }

        [Fact]
        public void FinishComputesTheResults()
        {
            var wf = EngineData.Load();
            bool finished = false;
            wf.Finished += (s, e) => finished = true;
            wf.AnswerKitchen();
            wf.Next();
            wf.AnswerDelivery("7");
            // Delivery is valid, so this moves to Units, the last step.
            wf.Next();

            // The mandatory included checklist blocks the last step until the child is complete.
            wf.Next();
            Assert.False(finished);
            var unit = wf.Question<IncludeChecklistQuestionareQuestion>("Unit checks").Items.Values.Single();
            // The mandatory include is satisfied only once the child is marked complete and given
            // a fully passed result.
            unit.Status = IncludeChecklistQuestionareQuestionItemStatus.Complete;
            unit.Result = new ReportedResult { TotalNumberOfQuestions = 2, TotalNumberOfQuestionsAnswered = 2, NumberOfQuestionsPassed = 2 };
            wf.Next();

            Assert.True(finished);
            Assert.True(wf.IsFinished);
            // 7 °C is above the store's MaxChillerTemp variable: the probe question fails and the
            // warm-chiller rule activates the mail to the manager.
            Assert.Equal(QuestionareQuestionAnswerStatus.Failed, wf.Question<QuestionareQuestion>("Chiller temp").AnswerStatus);
            Assert.True(wf.Results.Values.OfType<SendCommunicationResult>().Single().Activated);
            // The report lists only the three top-level steps, in their order.
            var report = wf.CalculateReport(null);
            Assert.Equal(new[] { "Kitchen", "Delivery", "Units" }, report.Reports.Select(r => r.Name));
            Assert.Equal(8, report.TotalNumberOfQuestions);
            Assert.Equal(1, report.NumberOfQuestionsFailed);
            // "Yes", the first of two options that carry no score of their own, scores 1.
            var kitchenCleanId = wf.Question<MultiChoiceQuestionareQuestion>("Kitchen clean").Id;
            Assert.Equal(1, report.Reports[0].Reports.Single(r => r.SourceElementId == kitchenCleanId).TotalScore);
            // The finished workflow, with its scoring, reads back as it was written.
            string xml = EngineData.Write(wf);
            // Comparing the written strings, not objects, checks that answer statuses, scores and
            // activated results all survive Read.
            Assert.Equal(xml, EngineData.Write(EngineData.Read(xml)));
        }

        [Fact]
        public void WriteThenReadGivesTheSameWorkFlow()
        {
            var wf = EngineData.Load();
            wf.AnswerKitchen("No");
            wf.Next();
            wf.Question<FreeTextQuestionareQuestion>("Deep clean done").ProposedAnswer = "Ovens";
            wf.Next();
            wf.AnswerDelivery("4");

            string xml = EngineData.Write(wf);
            var read = EngineData.Read(xml);

            // The text written from the read copy must match the first text exactly.
            Assert.Equal(xml, EngineData.Write(read));
            Assert.Equal("Delivery", read.CurrentStep.Name);
            Assert.Equal("4", read.Question<TemperatureProbeQuestionareQuestion>("Chiller temp").ProposedAnswer);
            // The step log is restored too, which is what lets Back on the read copy return into
            // the Deep clean branch rather than to Kitchen.
            Assert.Equal(wf.StepLog.Select(l => l.StepName), read.StepLog.Select(l => l.StepName));
            read.Back();
            Assert.Equal("Deep clean", read.CurrentStep.Name);
        }
    }
}
