/*
 * Describes what a finished action produced: a follow-up with a name and time, a communication
 * with a subject, or an action plan with an item count and a ready-made localised message. All
 * share an empty abstract base, so callers can hold any of them as one type.
 */
#region

using System;

#endregion

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public abstract class ResultActionViewModel
    {
        public ResultActionViewModel() { }
    }

    public class FollowUpActionResultViewModel:ResultActionViewModel
    {
        public string FollowUpName { get; set; }
        public DateTime FollowUpAt { get; set; }

        public FollowUpActionResultViewModel(string name, DateTime followupAt)
        {
            FollowUpAt = followupAt;
            FollowUpName = name;
        }
    }
    
    public class SendCommunicationActionResultViewModel:ResultActionViewModel
    {
        public string CommsSubject { get; set; }
        /// <summary>
        /// The constructor leaves this unset, so it keeps the DateTime default until it is
        /// assigned.
        /// </summary>
        public DateTime FollowUpAt { get; set; }

        public SendCommunicationActionResultViewModel(string subject) 
        {
            CommsSubject = subject;
        }
    }
    
    public class ActionPlanActionResultViewModel:ResultActionViewModel
    {
        public int NumItems { get; set; }

        public string Message { get; set; }
        
        public ActionPlanActionResultViewModel(int numItems)
        {
            NumItems = numItems;
            // Counts above 1 format the count into the plural text, so 3 gives the multiple-items
            // message with 3. Counts of 1, 0 or below use the single-item text.
            if (NumItems > 1)
            {
                Message = string.Format(Resources.AppResource.Done_ActionPlan_MultipleItems, NumItems);
            }
            else
            {
                Message = Resources.AppResource.Done_ActionPlan_SingleItem;
            }
        }
    }
}
