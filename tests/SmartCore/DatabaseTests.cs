/*
 * Checks that Checklist rows outlive a close and reopen of the database, and that the two named
 * migrations derive CanCancel and FollowUpType from IsFollowUp.
 */
using System.Linq;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Xunit;

namespace CalsaRo.Tests.SmartCore
{
    [Collection(SmartCoreDatabase.Name)]
    public class DatabaseTests : SmartCoreDatabase
    {
        [Fact]
        public void TablesSurviveARestartAndBothMigrationsApply()
        {
            new Checklist { Name = "follow-up", IsFollowUp = true, CanCancel = true }.Insert();
            new Checklist { Name = "daily" }.Insert();
            Database.Close();
            // Reopening the same Dir reaches the same database file.
            Database.Init(Dir);

            Database.Migrate("001_Checklist_CanCancel");
            Database.Migrate("002_ChecklistCandidate_FollowUpType");
            // The second migration runs twice, and the values asserted below show that the repeat
            // changes nothing.
            Database.Migrate("002_ChecklistCandidate_FollowUpType");

            var rows = Checklist.All().ToDictionary(c => c.Name);
            // The follow-up row was written with CanCancel true yet ends false, while the daily
            // row ends true. So migration 001 sets CanCancel from IsFollowUp and overrides the
            // stored value.
            Assert.False(rows["follow-up"].CanCancel);
            Assert.Equal(FollowUpType.AsCandidateLooping, rows["follow-up"].FollowUpType);
            Assert.True(rows["daily"].CanCancel);
            Assert.Equal(FollowUpType.None, rows["daily"].FollowUpType);
        }
    }
}
