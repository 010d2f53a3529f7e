using System;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.Questionare;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// Row for one included checklist of an included-checklists question, shown with the same cell
    /// as the checklist list.
    /// </summary>
    public class IncludedChecklistViewModel
    {
        public IncludedChecklistViewModel(IncludeChecklistQuestionareQuestionItem item, Guid questionId)
        {
            IncludedItem = item;
            QuestionId = questionId;
        }

        public IncludeChecklistQuestionareQuestionItem IncludedItem { get; }

        public Guid QuestionId { get; }

        public IncludeChecklistQuestionareQuestionItemStatus Status => IncludedItem.Status;

        public string Name => IncludedItem.Text;

        public Guid? LiveId => IncludedItem.LiveHeaderId;

        public bool ShowDisclosureArrow => Status != IncludeChecklistQuestionareQuestionItemStatus.Finished;

        /// <summary>A child has no schedule of its own: the cell shows no due time or repeat mark.</summary>
        public bool ShowExpiry => false;

        /// <summary>
        /// A finished child shows a full bar; one in progress shows its local progress, never less
        /// than 0.04 so the bar is seen; one not started shows none.
        /// </summary>
        public double ProgressFractionForDisplay
        {
            get
            {
                if (LiveId == null)
                    return 0;
                if (Status == IncludeChecklistQuestionareQuestionItemStatus.Finished)
                    return 1;
                return Math.Max((Checklist.GetByLiveHeaderId(LiveId.Value)?.Progress ?? 0) / 100d, 0.04);
            }
        }
    }
}
