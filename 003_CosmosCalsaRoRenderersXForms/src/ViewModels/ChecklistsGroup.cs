/*
 * Sorts checklist models into titled groups of ChecklistViewModel items for a grouped list
 * display. CreateGroups builds the groups in a fixed order: follow-ups, retests, in progress,
 * category groups, a "current" group, then finished. Each group enumerates its own Checklists
 * list. ExpiryHeading picks a column heading from the group's purpose.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Cosmos.Questionare.Interfaces;
using MvvmCross;
using User = Cosmos.CalsaRo.Api.Models.User;
using TemplateCategory = Cosmos.CalsaRo.Renderers.SmartCore.DB.TemplateCategory;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class ChecklistsGroup : IEnumerable<ChecklistViewModel>
    {
        /// <summary>
        /// Purpose decides ExpiryHeading; category groups and the "current" group use Other.
        /// </summary>
        public enum GroupPurpose
        {
            InProgress,
            FollowupFollowup,
            FollowupRetest,
            Finished,
            Other,
        }

        public string Title { get; private set; }

        public int Sequence { get; private set; }

        public GroupPurpose Purpose { get; private set; }

        public string ExpiryHeading
        {
            // InProgress and Finished return the "due" heading; both follow-up kinds and Other
            // return the "expires" heading.
            get
            {
                if (Purpose == GroupPurpose.InProgress)
                {
                    return AppResource.Checklists_Due;
                }

                if (Purpose == GroupPurpose.FollowupFollowup || Purpose == GroupPurpose.FollowupRetest)
                {
                    return AppResource.Checklists_Expires;
                }

                if (Purpose == GroupPurpose.Finished)
                {
                    return AppResource.Checklists_Due;
                }
                return AppResource.Checklists_Expires;
            }
        }

        public List<ChecklistViewModel> Checklists { get; private set; }

        /// <summary>
        /// Sequence only orders the category groups among themselves; every other group is placed
        /// by its position in CreateGroups.
        /// </summary>
        public ChecklistsGroup(string title, int sequence = 0, GroupPurpose purpose = GroupPurpose.Other)
        {
            Title = title;
            Sequence = sequence;
            Purpose = purpose;
            Checklists = new List<ChecklistViewModel>();
        }

		/// <summary>
		/// The checklists sequence is filtered several times, so it is enumerated more than once. A
		/// null templateCategories switches from grouping by category id to grouping by category
		/// name.
		/// </summary>
		public static ObservableCollection<ChecklistsGroup> CreateGroups(IEnumerable<IChecklistModel> checklists, IList<TemplateCategory> templateCategories, User user)
        {
            var groups = new List<ChecklistsGroup>();
            var checklistsForMe = checklists.Where(c => c.IsForThisUser);

            // Identify follow up checklists (can be >1 for each per checklist)
			var followupFollowups = checklistsForMe.Where(c => c.IsAFollowUpForUIPurposes && !c.IsFinalised && !c.Completed).ToList();
            if (followupFollowups.Any())
            {
				var followups = followupFollowups.Where(f => f.FollowUpType == FollowUpTypes.FOLLOW_UP);
				// RETEST and RECHECK share the retest group; a follow-up of any other type lands
				// in neither group.
				var retests = followupFollowups.Where(f => f.FollowUpType == FollowUpTypes.RETEST || f.FollowUpType == FollowUpTypes.RECHECK);

				if (followups.Any())
                {
					var followupItems = new ChecklistsGroup(AppResource.Checklists_Followup, 0, GroupPurpose.FollowupFollowup);
					followupItems.Checklists.AddRange(followups.Select(c => new ChecklistViewModel(c, user)));
					groups.Add(followupItems);
				}

				if (retests.Any())
				{
					var retestItems = new ChecklistsGroup(AppResource.Checklists_Retest, 0, GroupPurpose.FollowupRetest);
					retestItems.Checklists.AddRange(retests.Select(c => new ChecklistViewModel(c, user)));
					groups.Add(retestItems);
				}
            }

            // Identify started checklists
			var inProgress = checklists.Where(c => c.Started && !c.IsAFollowUpForUIPurposes && !c.IsFinalised && !c.Completed).OrderByDescending(c => c.LastChanged).ToList();
            if (inProgress.Any())
            {
				var group = new ChecklistsGroup(AppResource.Checklists_InProgress, 0, GroupPurpose.InProgress);
				group.Checklists.AddRange(inProgress.Select(c => new ChecklistViewModel(c, user)));
				groups.Add(group);
            }

            // Identify unstarted checklists.
            var unstartedChecklists = checklistsForMe.Where(c => !c.Started && !c.IsAFollowUpForUIPurposes);

            // Create groups
			var tempGroups = new List<ChecklistsGroup>();

			// No template categories, so group by category name.
            List <IChecklistModel> currentTemplates = null;
            if (templateCategories == null)
            {
                // For example, unstarted names "", "A", "Current", "A" put two checklists here and
                // two in a group titled "A".
                currentTemplates = unstartedChecklists.Where(c => c.CategoryName == string.Empty || c.CategoryName == "Current").ToList();

				foreach (var kvp in (unstartedChecklists.Where(c => c.CategoryName != string.Empty && c.CategoryName != "Current")).GroupBy(x => x.CategoryName, (x) => x).ToDictionary(x => x.Key, x => x.ToList()))
				{
					// A category group takes its sequence from its first checklist.
					var groupToAdd = new ChecklistsGroup(kvp.Key, kvp.Value.Any() ? kvp.Value.First().CategorySequence : 0);
					groupToAdd.Checklists.AddRange(kvp.Value.Select(c => new ChecklistViewModel(c, user)));
					tempGroups.Add(groupToAdd);
				}

            }
            else
            {
                currentTemplates = unstartedChecklists.Where(c => !c.CategoryId.HasValue).ToList();

				var checklistsByCategory = unstartedChecklists.Where(c => c.CategoryId.HasValue).GroupBy(x => x.CategoryId.Value, (x) => x).ToDictionary(x => x.Key, x => x.ToList());

				// The current culture's two-letter language code selects each category's display
				// name.
				var lang = Mvx.IoCProvider.Resolve<ILocalise>().GetCurrentCultureInfo();

				foreach (var kvp in checklistsByCategory)
				{
					var categoryFromCache = templateCategories.FirstOrDefault(tc => tc.Id == kvp.Key);

					// A category id not found in templateCategories has no title to show, so its
					// checklists join the "current" group.
					if (categoryFromCache == null)
					{
						currentTemplates.AddRange(kvp.Value);
					}
					else
					{
						var groupToAdd = new ChecklistsGroup(categoryFromCache.DisplayName(lang.TwoLetterISOLanguageName), categoryFromCache.Sequence);
						groupToAdd.Checklists.AddRange(kvp.Value.Select(c => new ChecklistViewModel(c, user)));
						tempGroups.Add(groupToAdd);
					}
				}
            }

			// Add the groups to the list
			var orderedTempGroups = tempGroups.OrderBy(g => g.Sequence).ThenBy(g => g.Title).ToList();
            groups.AddRange(orderedTempGroups);

            // Show the current group AFTER the 'others'.
            if (currentTemplates.Any())
			{
				var group = new ChecklistsGroup(AppResource.Checklists_Current, 0, GroupPurpose.Other);
				group.Checklists.AddRange(currentTemplates.Select(c => new ChecklistViewModel(c, user)));
				groups.Add(group);
            }

            // Identify completed checklists
			var finishedChecklists = checklistsForMe.Where(c => c.Completed).OrderBy(c => c.LastChanged).ToList();
			if (finishedChecklists.Any())
            {
                var group = new ChecklistsGroup(AppResource.Checklists_Finished, 0, GroupPurpose.Finished);
				group.Checklists.AddRange(finishedChecklists.Select(c => new ChecklistViewModel(c, user)));
                groups.Add(group);
            }

			// Copies the ordered list into a collection that the view can observe for later
			// changes.
			return new ObservableCollection<ChecklistsGroup>(groups);
		}

		/// <summary>
		/// Both enumerators return the list's enumerator, so a foreach over a group yields its
		/// checklists in stored order.
		/// </summary>
		IEnumerator<ChecklistViewModel> IEnumerable<ChecklistViewModel>.GetEnumerator()
		{
			return Checklists.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return Checklists.GetEnumerator();
		}
	}
}
