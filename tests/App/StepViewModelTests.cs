/*
 * Builds a StepViewModel for the current step of the workflow loaded by EngineData.Load. It checks
 * that selecting options on its question view models writes answers back into that workflow's
 * questions. KitchenStep registers a silent logger and PhotoManager in MvvmCross and resolves the
 * navigation service. It then hands the step and a OneWorkFlow to Prepare and awaits Initialize,
 * and the questions exist only after that.
 */
using System;
using System.Threading.Tasks;
using CalsaRo.Tests.Engine;
using CalsaRo.Tests.SmartCore;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels;
using Cosmos.Questionare;
using MvvmCross;
using MvvmCross.Navigation;
using Xunit;

namespace CalsaRo.Tests.App
{
    [Collection(SmartCoreDatabase.Name)]
    public class StepViewModelTests
    {
        static async Task<StepViewModel> KitchenStep(QuestionareWorkFlow workFlow)
        {
            Mvx.IoCProvider.RegisterSingleton<ILogger>(() => new NoLog());
            Mvx.IoCProvider.RegisterType<IPhotoManager, PhotoManager>();
            // The view model is given null as its first argument; only the navigation service
            // comes from MvvmCross.
            var vm = new StepViewModel(null, Mvx.IoCProvider.Resolve<IMvxNavigationService>());
            vm.Prepare(new StepViewModelParams { QuestionareStep = workFlow.CurrentStep, WorkFlowManager = new OneWorkFlow(workFlow) });
            await vm.Initialize();
            return vm;
        }

        [Fact]
        public async Task SelectingOptionsAnswersTheChoiceQuestions()
        {
            var workFlow = EngineData.Load();
            var vm = await KitchenStep(workFlow);
            // The casts assume the step's first question is multi-choice and its third
            // multi-answer, as EngineData lays the step out.
            var choice = ((MultiChoiceQuestionViewModel)vm.Questions[0]).OptionGroup;
            var answers = ((MultiAnswerQuestionViewModel)vm.Questions[2]).OptionGroup;

            choice[0].IsSelected = true;
            choice[1].IsSelected = true;
            answers[0].IsSelected = true;
            answers[2].IsSelected = true;
            // Option 2 stays selected after option 0 is selected and then cleared, so only "Bins"
            // is left in the answer strings.
            answers[0].IsSelected = false;

            // Selecting the second choice cleared the first, so only one option of a multi-choice
            // is selected at a time; "No" is the answer that is left.
            Assert.False(choice[0].IsSelected);
            Assert.Equal("No", workFlow.Question<MultiChoiceQuestionareQuestion>("Kitchen clean").ProposedAnswer.Value);
            Assert.Equal("Bins", workFlow.Question<MultiAnswerQuestionareQuestion>("Cleaning done").ProposedAnswerStrings.Value);
        }

        class NoLog : ILogger
        {
            public void Debug(string s) { }
            public void Error(string s) { }
            public void Warning(string s) { }
            public void Information(string s) { }
        }

        /// <summary>A workflow manager with one checklist open and no probes.</summary>
        class OneWorkFlow : IWorkFlowManager
        {
            readonly QuestionareWorkFlow _workFlow;
            public OneWorkFlow(QuestionareWorkFlow workFlow) => _workFlow = workFlow;
            public QuestionareWorkFlow GetCurrentWorkflow() => _workFlow;
            public ITemperatureProbeManager TemperatureProbeManager => null;
            public IOilQualityProbeManager OilQualityProbeManager => null;
            public void SaveWorkFlowToDatabase() => throw new NotSupportedException();
            public Task PushNewWorkFlow(IWorkFlowHandler workFlowHandler) => throw new NotSupportedException();
            public Task PushNewStandardChecklist(Guid liveId, string checklistName, QuestionareWorkFlow questionare, User user, int storeId) => throw new NotSupportedException();
            public Task PushNewIncludedChecklist(Guid liveId, string checklistName, QuestionareWorkFlow questionare, Guid parentStepId, Guid parentQuestionId, Guid includedQuestionItemId, User user, int storeId) => throw new NotSupportedException();
            public void TriggerWorkFlowNext() => throw new NotSupportedException();
            public void TriggerWorkFlowBack() => throw new NotSupportedException();
            public Task<bool> TriggerSendAsync(bool showHud, Action<string> currentProgressDetailMessage) => throw new NotSupportedException();
            public Task<bool> TriggerFinishWithoutSendAsync() => throw new NotSupportedException();
            public void SaveAndExit() => throw new NotSupportedException();
            public Task RetryWorkFlowFinishAsync(IWorkFlowHandler workFlowHandler) => throw new NotSupportedException();
            public void SetNeedsExtraChecklistRefreshOnExitHack() => throw new NotSupportedException();
            public bool GetNeedsExtraChecklistRefreshOnExitHack() => throw new NotSupportedException();
        }
    }
}
