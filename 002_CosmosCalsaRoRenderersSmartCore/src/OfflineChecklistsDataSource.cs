/*
 * Builds the offline list of checklists a user can start at a store from locally cached candidates
 * and template categories, with no server call. RefreshDataAsync keeps candidates validated within
 * the cache age limit and runs each through ApplyPublishingPolicy in store-local time. It then
 * orders them by Sequence and merges them with top-level templates. The policy is
 * XML-deserialized: its schedule items set a live window, and locally stored completions since
 * that window's start decide whether recurring, single-run or group-shared candidates are still
 * offered. Parsed cron expressions are cached per instance by their text and shared with the
 * static schedule helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using TemplateCategory = Cosmos.CalsaRo.Renderers.SmartCore.DB.TemplateCategory;
using Cosmos.Questionare;
using Cosmos.Questionare.PublishingRules;
using Newtonsoft.Json;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
	public class OfflineChecklistsDataSource : ChecklistsDataSourceBase, IChecklistsDataSource
	{



		/// <summary>
		/// When set, replaces DateTime.UtcNow for every current-time read in this class, including
		/// the age limit and the store-local now used by the publishing policy.
		/// </summary>
		public Func<DateTime> UtcNowGetter = null;

		/// <summary>
		/// Parsed cron expressions keyed by their cron text, kept for the life of this instance so
		/// each distinct start or end expression is parsed once and reused across refreshes and
		/// schedule items.
		/// </summary>
		private System.Collections.Concurrent.ConcurrentDictionary<string, GarriRa.CronExpression> _cronCache =
				new System.Collections.Concurrent.ConcurrentDictionary<string, GarriRa.CronExpression>();

		public OfflineChecklistsDataSource(int storeId, int userId, TimeZoneInfo storeTimeZone, string groupCode)
			: base(storeId, userId, storeTimeZone, groupCode)
		{

		}

		public override async System.Threading.Tasks.Task<ChecklistsRefreshResult> RefreshDataAsync(bool getFromServer, System.Threading.CancellationToken cancellationToken)
		{
			Log.Information("offline refreshdataasync");

			var utcNow = GetUtcNow();
			// Example: with 14 days and utcNow on the 20th at 09:00, candidates validated after
			// the 6th at 09:00 are kept.
			var ageLimit = utcNow.AddDays(-OfflineLiveQuestionareDataSource.CachedAgeLimitDays);
			var cachedChecklists = await OfflineCandidate.GetAllAsync(_userId, _storeId, _groupCode);
			List<Checklist> liveChecklists = new List<Checklist>();
			var storeNow = TimeZoneInfo.ConvertTimeFromUtc(GetUtcNow(), _storeTimeZone);
			// A ValidatedDate in year 1, the DateTime default, is kept regardless of age. OrderBy
			// buffers the whole filtered sequence, so every candidate passes
			// ApplyPublishingPolicy, which may set RecurRemain and ScheduleEndDateUtc on it,
			// before any Checklist is built from it.
			foreach (var cached in cachedChecklists.Where(x => x.ValidatedDate > ageLimit || x.ValidatedDate.Year == DateTime.MinValue.Year).Where(x => ApplyPublishingPolicy(x, storeNow)).OrderBy(y => y.Sequence))
			{
				var c = new Checklist(cached);
				Log.Information($"offline published header {c.PublishedHeaderId} name {c.Name}, started = {c.Started}, finalised = {c.IsFinalised}, liveid = {c.LiveHeaderId}");
				liveChecklists.Add(c);
			}

			Log.Information($"Got {liveChecklists.Count} offline live candidates");

			// Templates are limited to this data source's group code. An empty set becomes null
			// for both lists; otherwise only entries without ParentId go to the merge as top
			// level, while the full list goes into the result.
			List<TemplateCategory> templateChecklists = TemplateCategory.All().Where(t => t.GroupCode == _groupCode).ToList();
			List<TemplateCategory> templateTopLevel = null;
			if (!templateChecklists.Any())
				templateChecklists = null;
			else
			{
				templateTopLevel = templateChecklists.Where(t => !t.ParentId.HasValue).ToList();
			}

			return new ChecklistsRefreshResult(MergeLocalAndServerChecklists(liveChecklists, templateTopLevel, true, false), templateChecklists, ChecklistsDataSourceRefreshStatus.LoadedLocally);
		}

		private DateTime GetUtcNow()
		{
			return UtcNowGetter == null ? DateTime.UtcNow : UtcNowGetter.Invoke();
		}

		/// <summary>
		/// Returns whether a cached candidate is offered at storeNow. An empty policy, or one that
		/// fails XML deserialization, lets the candidate through. Otherwise the live window starts
		/// as the store-local calendar day, and an enabled schedule item that contains storeNow
		/// replaces it. Every Schedule, Recurring and SpecificUserGroups rule must then pass; rule
		/// types other than these three are not checked.
		/// </summary>
		private bool ApplyPublishingPolicy(OfflineCandidate candidate, DateTime storeNow)
		{
		    if (string.IsNullOrEmpty(candidate.PublishingPolicy))
		    {
		        return true;
		    }

		    PublishingPolicy policy = null;
		    try
		    {
		        var xs = new XmlSerializer(typeof(PublishingPolicy));
		        TextReader tr = new StringReader(candidate.PublishingPolicy);
		        policy = (PublishingPolicy)xs.Deserialize(tr);
		    }
		    catch
		    {
		        return true;
		    }

		    // Default window runs from store-local midnight to the next midnight, e.g. storeNow
		    // 14:30 on the 5th gives the 5th 00:00 to the 6th 00:00.
		    var liveWindowStart = storeNow.Date;
		    var liveWindowEnd = storeNow.Date.AddDays(1);

		    // Only the first rule of each type shapes the window and the single-run check; the
		    // loop below still evaluates every rule.
		    var rulesRecurring = policy.PublishingRules.Values.FirstOrDefault(r => r is Recurring) as Recurring;
		    var rulesSchedule = policy.PublishingRules.Values.FirstOrDefault(r => r is Schedule) as Schedule;
		    var rulesUserGroups = policy.PublishingRules.Values.FirstOrDefault(r => r is SpecificUserGroups) as SpecificUserGroups;

		    // adjust live window for recurring templates
		    // only supports schedule recurring type
		    if (rulesSchedule != null)
		    {
		        var schedulesActive = rulesSchedule.Schedules.Where(s => s.Enabled);
		        foreach (var scheduleItem in schedulesActive)
		        {
		            if (scheduleItem.Type == "Advanced")
		            {
		                // durations are only used for schedule type Advanced at the moment
		                Schedule.GetMinutesFromTypeAndValue(scheduleItem.DurationType, scheduleItem.DurationValue);
		            }

		            // Items are tried in order, and the first whose window contains storeNow wins.
		            var isInWindow = CalculateScheduleWindow(scheduleItem, storeNow, _cronCache, out var scheduleWindowStart, out var scheduleWindowEnd);

                    // Store validate schedules end dates for use by app at checklist close
                    if (scheduleWindowEnd != null)
                    {
                        // Each enabled item that yields an end overwrites this value, and the loop
                        // stops at the first in-window item, so the value kept comes from the last
                        // item examined that produced an end.
                        candidate.ScheduleEndDateUtc = TimeZoneInfo.ConvertTimeToUtc(scheduleWindowEnd.Value.DateTime, _storeTimeZone);
                    }

		            if (isInWindow)
		            {
		                // These are store-local window bounds; later completion counts are
		                // measured from this start instead of midnight.
		                liveWindowStart = scheduleWindowStart.Value.DateTime;
		                liveWindowEnd = scheduleWindowEnd.Value.DateTime;

		                break;
		            }
		        }
		    }


		    // further filter the results
		    if (rulesRecurring is null)
		    {
		        // Without a Recurring rule the candidate runs once per live window. The
		        // store-local start is converted to UTC because completed checklists are queried
		        // by UTC date.
		        var scheduleStart = TimeZoneInfo.ConvertTimeToUtc(liveWindowStart, _storeTimeZone);
		        bool shareWithUserGroup = rulesUserGroups?.ShareCandidates ?? false;

		        var completedChecklistsSinceSchedule = GetCompletedChecklistsSince(scheduleStart);
		        // Unless the group shares candidates, only this user's completions count; when
		        // shared, a completion by anyone in the group at this store hides the candidate.
		        if (!shareWithUserGroup)
		            completedChecklistsSinceSchedule = completedChecklistsSinceSchedule.Where(c => c.UserId == _userId);

		        var checklistExists = completedChecklistsSinceSchedule.Count(x => x.PublishedId == candidate.PublishedId) >= 1;

		        if (checklistExists == true)
		        {
		            return false;
		        }
		        else
		        {
		            // Records that one run is left in this window.
		            candidate.RecurRemain = 1;
		        }
		    }


		    // Rules are checked in dictionary order, and the first failure rejects the candidate.
		    foreach (var rule in policy.PublishingRules.Values)
		    {
		        if (rule is Schedule)
		        {
		            if (ApplyScheduleRule(candidate, (Schedule) rule, storeNow))
		                continue;
		            return false;
		        }

		        if (rule is Recurring)
		        {
		            if (ApplyRecurringRule(candidate, (Recurring) rule, rulesUserGroups, liveWindowStart, liveWindowEnd))
		                continue;
		            return false;
		        }

		        if (rule is SpecificUserGroups)
		        {
		            if (ApplyUserGroupsRule(candidate, (SpecificUserGroups) rule, liveWindowStart))
		                continue;
		            return false;
		        }
		    }

		    return true;
		}

		/// <summary>
		/// There is no server to validate against offline, so this completes immediately with a
		/// null model.
		/// </summary>
		public override System.Threading.Tasks.Task<IChecklistModel> ValidateLiveCandidateAsync(DateTime liveTime, Guid publishedHeader)
		{
			Log.Debug($"Offline ValidateLiveCandidateAsync {publishedHeader.ToString()}");
			return System.Threading.Tasks.Task.FromResult<IChecklistModel>(null);
		}





        /// <summary>
        /// True when at least one enabled schedule item is valid at storeTime; a rule with no
        /// enabled items rejects the candidate.
        /// </summary>
        bool ApplyScheduleRule(OfflineCandidate candidate, Schedule scheduleRule, DateTime storeTime)
        {
            foreach (var scheduleItem in scheduleRule.Schedules.Where(s => s.Enabled))
            {
                if (IsScheduleValidAtTime(scheduleItem, storeTime, _cronCache))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For RunXTimes, counts completions of this published checklist since the window start:
        /// RecurCount 3 with 1 completion passes with RecurRemain 2, while 3 completions fail. Any
        /// other type is marked unlimited with RecurRemain -1. Completions are restricted to this
        /// user unless the user-groups rule shares candidates.
        /// </summary>
        private bool ApplyRecurringRule(OfflineCandidate candidate, Recurring recurRule, SpecificUserGroups usergroupsRule, DateTime scheduleWindowStart, DateTime scheduleWindowEnd)
        {
            if (recurRule.RecurType == Recurring.RecurrenceType.RunXTimes)
            {
                var scheduleStart = TimeZoneInfo.ConvertTimeToUtc(scheduleWindowStart, _storeTimeZone);

                bool shareWithUserGroup = usergroupsRule?.ShareCandidates ?? false;

                var completedChecklistsSinceSchedule = GetCompletedChecklistsSince(scheduleStart);
                if (!shareWithUserGroup)
                    completedChecklistsSinceSchedule = completedChecklistsSinceSchedule.Where(c => c.UserId == _userId);

                var numCompleteForCandidate = completedChecklistsSinceSchedule.Count(x => x.PublishedId == candidate.PublishedId);

                if (numCompleteForCandidate >= recurRule.RecurCount)
                {
                    return false;
                }

                candidate.RecurRemain = recurRule.RecurCount - numCompleteForCandidate;
            }
            else
            {
                // RecurType == Unlimited
                candidate.RecurRemain = -1;
            }

            return true;
        }
        /// <summary>
        /// Applies only when candidates are shared: a completion of this published checklist in the
        /// group and store since the window start, by any user, rejects it. Unshared rules always
        /// pass.
        /// </summary>
        private bool ApplyUserGroupsRule(OfflineCandidate candidate, SpecificUserGroups rule,DateTime scheduleWindowStart)
        {
            if (rule.ShareCandidates)
            {
                var scheduleStart = TimeZoneInfo.ConvertTimeToUtc(scheduleWindowStart, _storeTimeZone);

                var completedChecklistsSinceSchedule = GetCompletedChecklistsSince(scheduleStart);
                var complete = completedChecklistsSinceSchedule.Where(c => c.PublishedId == candidate.PublishedId).Any();

                if (complete)
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Reads locally stored completions since a UTC time and keeps those for this group code
        /// and store, across all users; callers narrow the result to one user where needed.
        /// </summary>
        IEnumerable<CompletedChecklist> GetCompletedChecklistsSince(DateTime utcDateTime)
	    {
	        var checklists =
                Cosmos.CalsaRo.Renderers.SmartCore.DB.CompletedChecklist.GetSinceDate(utcDateTime);

	        return checklists.Where(c => c.GroupCode == _groupCode && c.StoreId==_storeId);
	    }

	    /// <summary>
	    /// Checks one schedule item against a store-local time. The item must be enabled, and
	    /// storeTime must lie between StartDate plus StartTime and EndDate plus EndTime, both ends
	    /// included. Simple items then need an active weekday and a time of day in [StartTime,
	    /// EndTime), e.g. 08:00 to 17:00 accepts 16:59 but not 17:00. Advanced items go through the
	    /// cron and duration check. Items of any other type pass once inside the date range.
	    /// </summary>
	    public static bool IsScheduleValidAtTime(ScheduleItem schedule, DateTime storeTime, System.Collections.Concurrent.ConcurrentDictionary<string, GarriRa.CronExpression> cronCache)
        {
            if (!schedule.Enabled)
                return false;
            if ((schedule.StartDate.Date + schedule.StartTime.TimeOfDay) > storeTime)
                return false;

            var endDateTime = schedule.EndDate.Date + schedule.EndTime.TimeOfDay;
            if (storeTime > endDateTime)
                return false;

            GarriRa.CronExpression cronExpr;
            // The start cron text is parsed and cached for every item type, including Simple items
            // that do not use it.
            if (cronCache.ContainsKey(schedule.StartCronDetails))
            {
                cronExpr = cronCache[schedule.StartCronDetails];
            }
            else
            {
                cronExpr = new GarriRa.CronExpression(schedule.StartCronDetails);
                cronCache[schedule.StartCronDetails] = cronExpr;
            }

            if (schedule.Type == "Simple")
            {
                var activeDaysOfWeek = schedule.GetActiveDays();
                if (activeDaysOfWeek.Contains((storeTime.DayOfWeek)))
                {
                    // same day of week, check if still within date range
                    if (storeTime.Date >= schedule.StartDate)
                        if (storeTime.Date <= schedule.EndDate)
                            if (storeTime.TimeOfDay >= schedule.StartTime.TimeOfDay)
                                if (storeTime.TimeOfDay < schedule.EndTime.TimeOfDay)
                                    return true;

                    return false;
                }

                return false;
            }


            if (schedule.Type == "Advanced")
            {
                // The duration is converted to minutes from its type and value, then passed with
                // the cached start expression to IsTimeBetweenCronTriggerAndDuration.
                var durationMinutes = Schedule.GetMinutesFromTypeAndValue(schedule.DurationType, schedule.DurationValue);
                bool start = GarriRa.CronExpression.IsTimeBetweenCronTriggerAndDuration(storeTime, cronExpr, durationMinutes);
                if (start == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the window of one schedule item that contains startDateTimeStore and returns it
        /// through beforeTime and afterTime. A Simple item on an active weekday is decided here
        /// from its StartTime and EndTime on that date. Otherwise both cron expressions are passed
        /// to CronExpression.CalculateScheduleWindow, together with the duration in minutes for
        /// Advanced items.
        /// </summary>
        static bool CalculateScheduleWindow(ScheduleItem schedule, DateTime startDateTimeStore, System.Collections.Concurrent.ConcurrentDictionary<string, GarriRa.CronExpression> cronCache,
                               out DateTimeOffset? beforeTime, out DateTimeOffset? afterTime)
        {
            var durationMinutes = schedule.Type == "Advanced"
                                  ? (int?)Schedule.GetMinutesFromTypeAndValue(schedule.DurationType, schedule.DurationValue)
                                  : null;

            if (schedule.Type == "Simple")
            {
                var activeDayOfWeeks = schedule.GetActiveDays();
                if (activeDayOfWeeks.Contains((startDateTimeStore.DayOfWeek)))
                {
                    // same day of week, check if still within date range
                    if (startDateTimeStore.Date >= schedule.StartDate)
                        if (startDateTimeStore.Date <= schedule.EndDate)
                            if (startDateTimeStore.TimeOfDay >= schedule.StartTime.TimeOfDay)
                                if (startDateTimeStore.TimeOfDay < schedule.EndTime.TimeOfDay)
                                {
                                    // The caller reads only the DateTime part of these values, so
                                    // the offset does not affect the window.
                                    beforeTime = new DateTimeOffset(startDateTimeStore.Date + schedule.StartTime.TimeOfDay);
                                    afterTime = new DateTimeOffset(startDateTimeStore.Date + schedule.EndTime.TimeOfDay);
                                    return true;
                                }

                    // An active weekday outside the date or time range gives no window. A Simple
                    // item whose weekday is inactive continues to the cron calculation below.
                    beforeTime = null;
                    afterTime = null;
                    return false;
                }
            }

            GarriRa.CronExpression startCronExpression;
            if (cronCache.ContainsKey(schedule.StartCronDetails))
            {
                startCronExpression = cronCache[schedule.StartCronDetails];
            }
            else
            {
                startCronExpression = new GarriRa.CronExpression(schedule.StartCronDetails);
                cronCache[schedule.StartCronDetails] = startCronExpression;
            }

            GarriRa.CronExpression endCronExpression;
            // The end expression uses the same cache, so identical start and end text is parsed
            // once.
            if (cronCache.ContainsKey(schedule.EndCronDetails))
            {
                endCronExpression = cronCache[schedule.EndCronDetails];
            }
            else
            {
                endCronExpression = new GarriRa.CronExpression(schedule.EndCronDetails);
                cronCache[schedule.EndCronDetails] = endCronExpression;
            }

            return GarriRa.CronExpression.CalculateScheduleWindow(
                            durationMinutes,
                            startCronExpression,
                            endCronExpression,
                            startDateTimeStore,
                            out beforeTime,
                            out afterTime);
        }

    }


}
