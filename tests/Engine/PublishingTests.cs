using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.Questionare;
using Cosmos.Questionare.PublishingRules;
using GarriRa;
using Xunit;

namespace CalsaRo.Tests.Engine
{
    [Collection(SmartCore.SmartCoreDatabase.Name)]
    public class PublishingTests
    {
        [Fact]
        public void ScheduleRuleSaysWhetherTheChecklistIsDueAtAStoreTime()
        {
            // The served checklist's policy goes through XML as OfflineCache keeps it and
            // OfflineChecklistsDataSource reads it back.
            var serializer = new XmlSerializer(typeof(PublishingPolicy));
            var sb = new StringBuilder();
            serializer.Serialize(new StringWriter(sb), EngineData.Load().Questionare.PublishingPolicy);
            var policy = (PublishingPolicy)serializer.Deserialize(new StringReader(sb.ToString()));

            // Due for 18 hours after the 05:00 trigger, every day.
            var schedule = policy.PublishingRules.Values.OfType<Schedule>().Single().Schedules.Single();
            var cache = new ConcurrentDictionary<string, CronExpression>();
            Assert.False(OfflineChecklistsDataSource.IsScheduleValidAtTime(schedule, new DateTime(2024, 5, 13, 4, 30, 0), cache));
            Assert.True(OfflineChecklistsDataSource.IsScheduleValidAtTime(schedule, new DateTime(2024, 5, 13, 9, 0, 0), cache));
            Assert.False(OfflineChecklistsDataSource.IsScheduleValidAtTime(schedule, new DateTime(2024, 5, 13, 23, 30, 0), cache));

            var recurring = policy.PublishingRules.Values.OfType<Recurring>().Single();
            Assert.Equal(Recurring.RecurrenceType.RunXTimes, recurring.RecurType);
            Assert.Equal(1, recurring.RecurCount);
        }
    }
}
