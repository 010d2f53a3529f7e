/*
 * Tests the store picker, the home dashboard and a module's checklist list, and how they behave
 * offline or with the server stopped. One Phone keeps its state across Run calls, so a first Run
 * can sign in online and a later Run can go offline or lose the server. Candidate returns the
 * phone's JSON record for a named checklist, so tests can check LiveId and RecurRemain directly.
 */
using System.Text.Json;
using Xunit;

namespace CalsaRo.Tests.Jobs
{
    /// <summary>
    /// The store, the home dashboard and a module's checklists, online and offline: jobs 5, 6, 7,
    /// 8, 10, 11 and 22. Offline work uses "Closing checks", which has no schedule, so it is
    /// offered at any hour.
    /// </summary>
    public class ChecklistListTests
    {
        // Signing in again (the group code is remembered), against the cached password when offline.
        const string SignInAgain = "type User name alice\ntype Password alice123\ntap Sign in\n";
        /// <summary>
        /// Finishes "Closing checks" from the module's list: its one question, Next, then Done on
        /// the finished page.
        /// </summary>
        const string FinishClosingChecks = "tap Closing checks\ntype Takings counted by Sam\ntap Next\ntap Done\n";

        [Fact]
        public void ChooseTheStore()
        {
            using var phone = new Phone();
            // Typing "harb" filters All locations down to one store, which then joins Recent
            // locations once chosen.
            var output = phone.Run(Phone.SignIn + "menu\ntap Change location\ntap All locations\ntype Search harb\nscreen\ntap Harbour Road\nmenu\ntap Change location\nscreen");
            Assert.Contains("<Search: harb>\n• Harbour Road\n> tap Harbour Road", output);
            Assert.Contains("## Recent locations\n• Harbour Road\n", output);
            // The next launch starts at the most recent store.
            Assert.Contains("== Harbour Road ==", phone.Run(Phone.SignIn + "screen"));
        }

        [Fact]
        public void HomeDashboard()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "screen");
            // Each module row shows its available and in-progress counts; Daily operations also
            // shows 2 needing action.
            Assert.Contains("== High Street ==\ntoolbar: (menu) | Refresh\n• Daily operations | 5 | Available | 0 | In progress | 2 | Action required\n• Audits | 1 | Available | 0 | In progress", output);
        }

        [Fact]
        public void DownloadChecklistsForOfflineUse()
        {
            using var phone = new Phone();
            // Going offline after an online sign-in still lists Closing checks.
            var output = phone.Run(Phone.SignIn + "offline\ntap Daily operations\nscreen");
            Assert.Contains("You are offline", output);
            Assert.Contains("• Closing checks", output);
        }

        [Fact]
        public void BrowseAModulesChecklists()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "tap Daily operations\nscreen");
            Assert.Contains("== Daily operations ==", output);
            // The sections come in this order, each headed with an Expires column.
            Assert.Matches("0\nIn progress\n2\nAction required\n## Follow-ups \\| Expires\n• Chiller follow-up .*\n## Retests \\| Expires\n• Hygiene retest .*\n## Opening \\| Expires\n", output);
            Assert.Contains("## Food safety | Expires\n• Food safety probes", output);
            // The audit belongs to the Audits module, so it is not listed here.
            Assert.DoesNotContain("Weekly unit audit", output);
        }

        [Fact]
        public void WorkOffline()
        {
            using var phone = new Phone();
            phone.Run(Phone.SignIn);
            var output = phone.Run("offline\n" + SignInAgain + "tap Daily operations\ntap Closing checks\nscreen");
            Assert.Contains("== Close down | Close down ==", output);
            // Started offline, the checklist has no live id yet.
            Assert.Equal(JsonValueKind.Null, phone.Candidate("Closing checks").GetProperty("LiveId").ValueKind);
            // Back online, the next launch tells the server of the checklist started offline.
            phone.Run(Phone.SignIn);
            Assert.Equal(JsonValueKind.String, phone.Candidate("Closing checks").GetProperty("LiveId").ValueKind);
        }

        [Fact]
        public void CancelAStartedChecklist()
        {
            using var phone = new Phone();
            // Holding a started checklist shows its context actions.
            var output = phone.Run(Phone.SignIn + "tap Daily operations\ntap Closing checks\ntap Exit\ntap Exit\nhold Closing checks\nscreen\ntap Remove\nscreen");
            Assert.Contains("context actions: Remove\n1\nIn progress", output);
            var after = output.Split("> tap Remove")[1];
            Assert.Contains("0\nIn progress", after);
            Assert.DoesNotContain("## In progress", after);
            // Removing it drops the in-progress count to 0 and clears its live id.
            Assert.Equal(JsonValueKind.Null, phone.Candidate("Closing checks").GetProperty("LiveId").ValueKind);
        }

        [Fact]
        public void SendFinishedButUnsentChecklists()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "offline\ntap Daily operations\n" + FinishClosingChecks + "screen\nonline\ntap Refresh\nscreen");
            Assert.Contains("1\nUnsent\n", output);
            Assert.Contains("[Progress] Sending... 100%", output);
            // Refresh sends the unsent checklist, so no Unsent counter appears in the screens
            // after it.
            Assert.DoesNotContain("Unsent", output.Split("> tap Refresh")[1]);
            Assert.Equal(1, phone.Candidate("Closing checks").GetProperty("RecurRemain").GetInt32());
            Assert.Matches("IsFinished=\"True\".*<Answer><!\\[CDATA\\[Sam\\]\\]>", Assert.Single(phone.Finished()));
        }

        [Fact]
        public void TheListFallsBackToTheCachedChecklistsWhenTheServerIsDown()
        {
            using var phone = new Phone();
            phone.Run(Phone.SignIn);
            phone.StopServer();
            var output = phone.Run(SignInAgain + "screen\ntap Daily operations\nscreen");
            // The module row carries an offline warning icon when the server cannot be reached.
            Assert.Contains("• Daily operations | (if_offline_warning) |", output);
            Assert.Contains("You are offline", output);
            Assert.Contains("• Closing checks", output);
        }

        [Fact]
        public void AnUnsentChecklistStaysCountedWhenSendingFails()
        {
            using var phone = new Phone();
            phone.Run(Phone.SignIn);
            phone.StopServer();
            // The server is down: the finish waits, and tapping the counter tries again.
            var output = phone.Run(SignInAgain + "tap Daily operations\n" + FinishClosingChecks + "tap 1\nscreen");
            Assert.Contains("[Progress] Sending", output.Split("> tap 1")[1]);
            Assert.Contains("1\nUnsent\n", output.Split("> tap 1")[1]);
        }
    }
}
