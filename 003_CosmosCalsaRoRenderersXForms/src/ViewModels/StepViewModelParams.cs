/*
 * Bundles what a questionnaire step page receives: the step, the signed-in user, the store id and
 * an IWorkFlowManager, all set by the caller.
 */
using Cosmos.Questionare;
using MvvmCross.ViewModels;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class StepViewModelParams
    {
        public QuestionareStep QuestionareStep { get; set; }

        public User User { get; set; }

        public int StoreId { get; set; }

        public IWorkFlowManager WorkFlowManager { get; set; }
    }
}
