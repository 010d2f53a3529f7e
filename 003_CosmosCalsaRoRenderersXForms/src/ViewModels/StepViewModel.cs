using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels;
using Cosmos.Questionare;
using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Navigation;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// A step of questions: one question view model per question of the step, in step order, and
    /// the photos kept against them for this checklist.
    /// </summary>
    public class StepViewModel : BaseStepViewModel
    {
        public StepViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
        }

        public List<QuestionViewModel> Questions { get; } = new List<QuestionViewModel>();

        public override Task Initialize()
        {
            foreach (QuestionareQuestion question in Step.Questions.Values)
            {
                Questions.Add(CreateQuestionViewModel(question));
            }

            return base.Initialize();
        }

        /// <summary>
        /// Subclasses are matched before the question types they extend. Information, computed and
        /// querystring questions take no input and get the plain view model.
        /// </summary>
        QuestionViewModel CreateQuestionViewModel(QuestionareQuestion question)
        {
            switch (question)
            {
                case TemperatureProbeQuestionareQuestion q:
                    return new TemperatureQuestionViewModel(q, this, _workflowManager.TemperatureProbeManager);
                case OilQualityQuestionareQuestion q:
                    return new OilQualityQuestionViewModel(q, this, _workflowManager.OilQualityProbeManager);
                case StopwatchQuestionareQuestion q:
                    return new StopwatchQuestionViewModel(q, this);
                case BarcodeQuestionareQuestion q:
                    return new BarcodeQuestionViewModel(q, this);
                case FreeTextQuestionareQuestion q:
                    return new FreeTextQuestionViewModel(q, this);
                case QuerystringQuestionareQuestion _:
                    return new QuestionViewModel(question, this);
                case MultiAnswerQuestionareQuestion q:
                    return new MultiAnswerQuestionViewModel(q, this);
                case MultiChoiceQuestionareQuestion q:
                    return new MultiChoiceQuestionViewModel(q, this);
                case DateTimeQuestionareQuestion q:
                    return new DateTimeQuestionViewModel(q, this);
                default:
                    return new QuestionViewModel(question, this);
            }
        }

        /// <summary>
        /// Next is enabled each time the step shows, also on coming back to it.
        /// </summary>
        public override void ViewAppearing()
        {
            base.ViewAppearing();
            CanProgress = true;
            Questions.ForEach(q => q.ViewAppearing());
        }

        public override void ViewDisappearing()
        {
            base.ViewDisappearing();
            Questions.ForEach(q => q.ViewDisappearing());
        }

        /// <summary>
        /// The step's answers are checked first, and every failure is shown; the questions are
        /// told only when the step will move on.
        /// </summary>
        protected override async Task<bool> BeforeWorkFlowNextTriggered()
        {
            var failures = Step.Validate().Where(r => !r.IsValid).ToList();
            if (failures.Any())
            {
                var message = string.Join("\n", failures.Select(f => $"{f.Question?.DisplayText}: {f.Message}"));
                await Mvx.IoCProvider.Resolve<IUserDialogs>().AlertAsync(message, AppResource.Dlg_Error, AppResource.Dlg_OK);
                return false;
            }

            Questions.ForEach(q => q.BeforeWorkFlowNextTriggered());
            return true;
        }

        internal bool HasPhoto(Guid questionId) =>
            LiveHeaderId.HasValue && _photoManager.GetPhotosForChecklist(LiveHeaderId.Value).Any(p => p.Item2 == Step.Id && p.Item3 == questionId);

        internal byte[] GetPhoto(Guid questionId) => _photoManager.GetImageData(LiveHeaderId.Value, Step.Id, questionId);

        internal void SavePhoto(Guid questionId, byte[] image) => _photoManager.SavePhoto(image, LiveHeaderId.Value, Step.Id, questionId);

        internal void DeletePhoto(Guid questionId) => _photoManager.Delete(LiveHeaderId.Value, Step.Id, questionId);
    }
}
