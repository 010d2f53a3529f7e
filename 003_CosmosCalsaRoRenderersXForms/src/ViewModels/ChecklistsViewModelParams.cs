/*
 * Groups the values handed over when a checklists view is opened: the user, the store and its time
 * zone, the workflow manager, an optional category or module filter, the state counts and the
 * colours.
 */
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using System;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class ChecklistsViewModelParams
    {
        public User User { get; set; }
        public string Title { get; set; }
        public int StoreId { get; set; }
        public string StoreTzName { get; set; }
        public IWorkFlowManager WorkFlowManager { get; set; }
        public CandidateCategory MajorCategory { get; set; }
        /// <summary>
        /// Nullable, so the absence of a module filter can be expressed.
        /// </summary>
        public Guid? ModuleFilter { get; set; }
        public int InProgressCount { get; set; }
        public int ActionFollowupCount { get; set; }
        public int FinishedNotSentCount { get; set; }
        public Xamarin.Forms.Color MainColor { get; set; }
        public Xamarin.Forms.Color BackColor { get; set; }
    }
}
