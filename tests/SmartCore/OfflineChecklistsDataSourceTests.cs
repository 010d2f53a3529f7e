/*
 * Tests how OfflineChecklistsDataSource builds its list purely from local rows: cached
 * OfflineCandidate rows, CompletedChecklist rows and started Checklist rows, all written for the
 * base class's user, store and group. Each test writes rows through Cache, Complete or a direct
 * Checklist insert, then calls Refresh with a fixed clock through UtcNowGetter. This means
 * schedule windows are judged at a known instant in a custom zone two hours ahead of UTC. Policy
 * produces the XML publishing policy that the cached candidate carries and the data source reads
 * back.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using User = Cosmos.CalsaRo.Api.Models.User;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.Questionare;
using Cosmos.Questionare.PublishingRules;
using Xunit;

namespace CalsaRo.Tests.SmartCore
{
    [Collection(SmartCoreDatabase.Name)]
    public class OfflineChecklistsDataSourceTests : SmartCoreDatabase
    {
        // The store is two hours ahead of UTC; 2024-05-13 is a Monday.
        static readonly TimeZoneInfo StoreZone = TimeZoneInfo.CreateCustomTimeZone("Store", TimeSpan.FromHours(2), "Store", "Store");
        /// <summary>
        /// Builds a UTC instant on a given day of the fixed month. Store time is two hours later,
        /// so Utc(13, 8, 30) is 10:30 in the store.
        /// </summary>
        static DateTime Utc(int day, int hour, int minute = 0) => new DateTime(2024, 5, day, hour, minute, 0, DateTimeKind.Utc);
        /// <summary>
        /// Each test run gets new Guids. Cache stores a Guid's string as the Name, so assertions
        /// can identify candidates by Name.
        /// </summary>
        static readonly Guid Daily = Guid.NewGuid(), Twice = Guid.NewGuid();

        /// <summary>
        /// A null policy still lists the candidate, as the third test shows.
        /// </summary>
        static void Cache(Guid publishedId, string policy, string checklistData = null) => new OfflineCandidate
        {
            PublishedId = publishedId, Name = publishedId.ToString(), UserId = UserId, StoreId = StoreId, GroupCode = Group,
            CachedDate = Utc(12, 0), PublishingPolicy = policy, ChecklistData = checklistData,
        }.Insert();

        /// <summary>
        /// Each completion gets a new LiveId. Only the published id and the finish time differ
        /// between calls.
        /// </summary>
        static void Complete(Guid publishedId, DateTime finishedUtc) => new CompletedChecklist
        {
            PublishedId = publishedId, LiveId = Guid.NewGuid(), UserId = UserId, StoreId = StoreId, GroupCode = Group, FinishedDateUtc = finishedUtc,
        }.Insert();

        // Due on weekdays for two hours from 09:00 store time.
        static string Policy(params PublishingRuleBase[] extraRules)
        {
            // The cron expressions run from 09:00 to 11:00 store time, which is 07:00 to 09:00
            // UTC. The tests below confirm this with a ScheduleEndUtc of Utc(13, 9) and an
            // unlisted Utc(13, 9, 30).
            var schedule = new Schedule();
            schedule.Schedules.Add(new ScheduleItem
            {
                Type = "Advanced", StartDate = new DateTime(2024, 5, 1), EndDate = new DateTime(2024, 5, 31), EndTime = new DateTime(2024, 5, 1, 23, 59, 0),
                StartCronDetails = "0 0 9 ? * MON-FRI", EndCronDetails = "0 0 11 ? * MON-FRI", DurationType = DurationTypes.Hour, DurationValue = 2,
            });
            var policy = new PublishingPolicy();
            // The schedule is always the first rule, and any extra rules follow it in the order
            // given.
            foreach (var rule in extraRules.Prepend(schedule))
                policy.PublishingRules.Add(rule);
            var xml = new StringBuilder();
            using (var writer = XmlWriter.Create(xml))
                new XmlSerializer(typeof(PublishingPolicy)).Serialize(writer, policy);
            return xml.ToString();
        }

        static async Task<ChecklistsRefreshResult> Refresh(DateTime utcNow)
        {
            // UtcNowGetter fixes the data source's notion of now at the given instant.
            var source = new OfflineChecklistsDataSource(StoreId, UserId, StoreZone, Group) { UtcNowGetter = () => utcNow };
            return await source.RefreshDataAsync(false, default);
        }

        [Fact]
        public async Task CachedChecklistIsListedInsideItsCronWindowOnly()
        {
            Cache(Daily, Policy());

            // 08:30 UTC is 10:30 in the store, which falls inside the window. The listed candidate
            // therefore ends at 09:00 UTC, the store's 11:00.
            var inWindow = await Refresh(Utc(13, 8, 30));
            var listed = Assert.Single(inWindow.ChecklistModels);
            Assert.True(listed.IsCachedCandidate);
            Assert.Equal(Utc(13, 9), listed.GetRawChecklist().ScheduleEndUtc);
            Assert.Equal(ChecklistsDataSourceRefreshStatus.LoadedLocally, inWindow.RefreshStatus);

            // 09:30 UTC is past the window. Day 12 at the same hour falls on a Sunday, which the
            // MON-FRI cron excludes.
            Assert.Empty((await Refresh(Utc(13, 9, 30))).ChecklistModels);
            Assert.Empty((await Refresh(Utc(12, 8, 30))).ChecklistModels);
        }

        [Fact]
        public async Task CompletionsUseUpTheWindowOrTheRecurrenceCount()
        {
            Cache(Daily, Policy());
            Cache(Twice, Policy(new Recurring { RecurType = Recurring.RecurrenceType.RunXTimes, RecurCount = 2 }));
            // 07:10 UTC is 09:10 in the store, inside the window, so this single completion uses
            // up Daily.
            Complete(Daily, Utc(13, 7, 10));
            Complete(Twice, Utc(13, 7, 10));
            // 06:50 UTC is 08:50 in the store, before the window opened, so only one of Twice's
            // two completions counts and RecurRemain is 2 − 1 = 1.
            Complete(Twice, Utc(13, 6, 50)); // before the window opened

            var listed = Assert.Single((await Refresh(Utc(13, 8, 30))).ChecklistModels);
            Assert.Equal(Twice.ToString(), listed.Name);
            Assert.Equal(1, listed.RecurRemain);

            // A second completion inside the window uses up the count of two, and the candidate
            // disappears.
            Complete(Twice, Utc(13, 8, 0));
            Assert.Empty((await Refresh(Utc(13, 8, 30))).ChecklistModels);
        }

        [Fact]
        public async Task StoredRunTakesThePlaceOfItsCandidateWithAKnownModule()
        {
            var module = new TemplateCategory { Id = Guid.NewGuid(), Name = "Food safety", GroupCode = Group };
            module.Insert();
            Cache(Daily, null);
            Cache(Twice, null);
            var liveId = Guid.NewGuid();
            // The started row's ModuleId is a new Guid that matches no TemplateCategory.
            new Checklist
            {
                PublishedHeaderId = Daily.ToString(), LiveHeaderId = liveId.ToString(), Started = true,
                UserId = UserId, StoreId = StoreId, GroupCode = Group, ModuleId = Guid.NewGuid(),
            }.Insert();

            var result = await Refresh(Utc(13, 8, 30));

            // There are two models and not three, because the stored run takes the place of
            // Daily's candidate.
            Assert.Equal(2, result.ChecklistModels.Count);
            var started = result.ChecklistModels.Single(m => m.Started);
            Assert.Equal(liveId, started.LiveId);
            // The listed run reports the inserted module's Id, even though the row stored an
            // unknown one.
            Assert.Equal(module.Id, started.ModuleId);
            Assert.Equal(Twice.ToString(), result.ChecklistModels.Single(m => !m.Started).Name);
        }

        [Fact]
        public async Task OfflineStartMakesALocalRunThatReopensWithItsIds()
        {
            // The candidate carries the questionnaire XML as ChecklistData, from which the offline
            // start builds its workflow.
            Cache(Daily, null, OpeningXml());
            var candidate = Assert.Single((await Refresh(Utc(13, 8, 30))).ChecklistModels).GetRawChecklist();

            var user = new User { Id = UserId, Username = "ann", GroupCode = Group };
            var started = await new OfflineLiveQuestionareDataSource(StoreId, user).LoadLiveAsync(candidate, false, _ => { });

            var liveId = Guid.Parse(started.LiveHeaderId);
            // Reading the run back from the database, rather than using the returned object,
            // checks that its ids were stored.
            var reopened = Checklist.GetByLiveHeaderId(liveId).QuestionareWorkFlow;
            Assert.Equal(new[] { liveId, Daily }, new[] { reopened.LiveHeaderId, reopened.PublishedHeaderId });
            Assert.True(reopened.LiveLocally);
            // The next refresh lists the local run in place of the candidate, still as a single
            // model.
            Assert.Equal(liveId, Assert.Single((await Refresh(Utc(13, 8, 30))).ChecklistModels).LiveId);
        }
    }
}
