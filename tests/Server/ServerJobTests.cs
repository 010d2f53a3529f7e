/*
 * Runs the app's jobs end to end against a separate server process that ServerTest starts for each
 * test, using SmartCore's own data sources, offline cache and workflow handlers rather than
 * hand-made requests. The jobs covered are sign-in, listing, starting, saving, resuming,
 * finishing, cancelling, included checklists, photos and offline use. Each test signs in through
 * SignIn, which leaves the group code and auth key on the shared Client, and then reaches the
 * server through Candidates and Open. Local runs live in the database that SmartCoreDatabase
 * creates fresh for every test. Several tests delete the local Checklist row so that the next Open
 * has to rebuild the run from what the server kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalsaRo.Tests.SmartCore;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.SmartCore.Netstandard;
using Cosmos.Questionare;
using Cosmos.Questionare.PublishingRules;
using Xunit;
using User = Cosmos.CalsaRo.Api.Models.User;

namespace CalsaRo.Tests.Server
{
    /// <summary>The app's jobs against the server stand-in, through SmartCore's own classes.</summary>
    [Collection(SmartCoreDatabase.Name)]
    public class ServerJobTests : ServerTest
    {
        [Fact]
        public async Task SignsInAndRefusesAWrongPassword()
        {
            var user = await SignIn("alice", "alice123");
            // Name and default store are compared as one tuple, so a failure shows both values
            // together.
            Assert.Equal(("Alice Archer", HighStreet), (user.FullName, user.DefaultStoreId));

            // A wrong password still yields a response rather than an exception. Its signature is
            // checked before its Authenticated flag, so the refusal must be a properly signed
            // answer.
            var wrong = await Client.PostAuthRequest(new AuthRequest { Username = "alice", Password = "nope" });
            Assert.True(Security.VerifyAuthReponse(wrong));
            Assert.False(wrong.Authenticated);
            // The successful SignIn above left an auth key on Client. Clearing it and setting only
            // the group code leaves an unauthenticated client, and GetUser must then throw
            // ApplicationException.
            Client.ClearGlobalAuth();
            Client.SetGroupCode(Group);
            await Assert.ThrowsAsync<ApplicationException>(() => Client.GetUser(Alice));
        }

        [Fact]
        public async Task ListsTheCandidatesOfAStoreInItsModules()
        {
            // The list is asked for HarbourRoad rather than the user's default store, so it
            // reflects what that store offers.
            var result = await Candidates(await SignIn("alice", "alice123"), HarbourRoad);

            Assert.Equal(ChecklistsDataSourceRefreshStatus.DownloadedOk, result.RefreshStatus);
            // Names are sorted before comparing, so the order the server returns them in does not
            // matter.
            Assert.Equal(new[] { "Closing checks", "Fryer oil check", "Opening checks" }, result.ChecklistModels.Select(c => c.Name).OrderBy(n => n));
            // Every checklist must point at an entry in ModulesAndCategories that has no ParentId,
            // which is a top-level module rather than a nested category.
            Assert.All(result.ChecklistModels, c => Assert.Contains(result.ModulesAndCategories, m => m.Id == c.ModuleId && m.ParentId == null));
        }

        [Fact]
        public async Task StartsAChecklistAndReadsItsQuestionnaire()
        {
            var user = await SignIn("alice", "alice123");
            // Open picks the candidate by name and loads it through LiveQuestionareDataSource,
            // which starts a live run on the server.
            var checklist = await Open(user, HighStreet, "Food safety probes");

            // Steps.Values is compared in sequence, so the order the workflow keeps its steps in
            // is part of what is tested.
            Assert.Equal(new[] { "Hot holding", "Chilled" }, checklist.QuestionareWorkFlow.Steps.Values.Select(s => s.Name));
            // The question is fetched as the base type and then type-checked, so a probe question
            // that came back as a plain question would fail here.
            Assert.IsType<TemperatureProbeQuestionareQuestion>(Question<QuestionareQuestion>(checklist.QuestionareWorkFlow, "Hot hold temp"));
            // After opening, the list must show the same run: the listed Guid LiveId equals the
            // string LiveHeaderId once parsed.
            var listed = (await Candidates(user, HighStreet)).ChecklistModels.Single(c => c.Name == "Food safety probes");
            Assert.Equal(Guid.Parse(checklist.LiveHeaderId), listed.LiveId);
        }

        [Fact]
        public async Task SavesPartWayAndResumesFromTheServer()
        {
            var user = await SignIn("alice", "alice123");
            // HotHolding answers the first step and advances, so the run is part-way through with
            // Chilled as its current step.
            var wf = HotHolding((await Open(user, HighStreet, "Food safety probes")).QuestionareWorkFlow);
            // The local row is updated first, and only then does the handler send the run to the
            // server.
            Checklist.UpdateAndSave(wf);
            var handler = new StandardWorkFlowHandler(wf, user, HighStreet);
            var saved = false;
            // The flag is only set by SaveToServerComplete, so the assertion proves the event was
            // raised by the time the awaited save returned.
            handler.SaveToServerComplete += (s, e) => saved = true;
            await handler.SaveLiveQuestionareToServer(_ => { });
            Assert.True(saved);

            // With the local row gone, the following Open can only rebuild the run from the
            // server's copy.
            Checklist.GetByLiveHeaderId(wf.LiveHeaderId).Delete(); // as on another phone
            // A progress above zero shows the server kept the partial answers and not just the
            // existence of the run.
            Assert.True((await Candidates(user, HighStreet)).ChecklistModels.Single(c => c.LiveId == wf.LiveHeaderId).Progress > 0);
            var resumed = (await Open(user, HighStreet, "Food safety probes")).QuestionareWorkFlow;
            Assert.Equal(wf.LiveHeaderId, resumed.LiveHeaderId);
            // Resuming restores the position as well as the answers. The current step is the
            // second one, and the earlier answer reads back through Answer as "75".
            Assert.Equal("Chilled", resumed.CurrentStep.Name);
            Assert.Equal("75", Question<FreeTextQuestionareQuestion>(resumed, "Hot hold temp").Answer);
        }

        [Fact]
        public async Task FinishedChecklistLeavesTheCandidateList()
        {
            var user = await SignIn("alice", "alice123");
            var wf = await OpenAndFillProbes(user);

            // FinishLiveQuestionare reports success as true.
            Assert.True(await new StandardWorkFlowHandler(wf, user, HighStreet).FinishLiveQuestionare(_ => { }, true));

            // A successful finish removes the local Checklist row, so the lookup returns null.
            Assert.Null(Checklist.GetByLiveHeaderId(wf.LiveHeaderId));
            Assert.Equal("finished", (await Client.GetLive(wf.LiveHeaderId, false)).Status);
            // A finished run leaves the list entirely, unlike the cancelled run in the next test.
            Assert.DoesNotContain((await Candidates(user, HighStreet)).ChecklistModels, c => c.Name == "Food safety probes");
        }

        [Fact]
        public async Task CancelledChecklistIsAFreshCandidateAgain()
        {
            var user = await SignIn("bob", "bob123");
            // LiveHeaderId is a string on Checklist, so it is parsed to match the Guid LiveId of
            // the candidates.
            var liveId = Guid.Parse((await Open(user, HighStreet, "Closing checks")).LiveHeaderId);

            (await Candidates(user, HighStreet)).ChecklistModels.Single(c => c.LiveId == liveId).CancelAndDelete(user);

            // The cancel call is not awaited, so the server is polled up to 50 times at 100 ms
            // intervals (about 5 seconds) until it reports "cancelled". If that never happens, the
            // loop simply ends and the next assertion decides the outcome.
            for (var i = 0; i < 50 && (await Client.GetLive(liveId, false)).Status != "cancelled"; i++)
                await Task.Delay(100);
            // After cancelling, the checklist is listed again with no LiveId, which makes it a
            // fresh candidate that is not tied to any run.
            Assert.Null((await Candidates(user, HighStreet)).ChecklistModels.Single(c => c.Name == "Closing checks").LiveId);
        }

        [Fact]
        public async Task StartsAndFinishesAnIncludedChecklist()
        {
            var user = await SignIn("alice", "alice123");
            var parent = (await Open(user, HighStreet, "Weekly unit audit")).QuestionareWorkFlow;
            // Each entry in the Items of the "Units" question stands for a child checklist, and
            // the test uses the first one.
            var question = Question<IncludeChecklistQuestionareQuestion>(parent, "Units");
            var item = question.Items.Values.First();
            // This is the ZipHelper that ServerTest registered, so the parent is packed and the
            // child unpacked the way the app does it.
            var zip = ServiceLocator.Current.GetInstance<IZipHelper>();

            // As IncludedChecklistsStepViewModel starts a child of a parent the server knows.
            var started = (await Client.StartIncluded2(parent.LiveHeaderId, new IncludedChecklistRequest
            {
                StepId = parent.CurrentStep.Id, QuestionId = question.Id, IncludedQuestionItemId = item.Id, UserGuid = user.UserGuid, ChecklistData = zip.WorkFlowToString(parent)
            })).Data;
            // The server's answer is recorded in the offline cache, keyed by the parent's
            // published id, the group, and the step, question and item ids. The
            // IncludedWorkFlowHandler below is given the same step, question and item ids.
            ServiceLocator.Current.GetInstance<IOfflineCache>().SaveChildLiveQuestionareFromServer(started.ChildLiveHeader, started.ParentLiveHeader.PublishedId, Group, parent.CurrentStep.Id, question.Id, item.Id);
            // The child is stored as a started local Checklist, linked to the parent by
            // ParentLiveHeaderId, before it is read back as a workflow.
            new Checklist(started.ChildLiveHeader, Group, zip.UnzipString(started.ChildLiveHeader.ChecklistData)) { ParentLiveHeaderId = parent.LiveHeaderId.ToString(), Started = true }.Insert();
            var child = Checklist.GetByLiveHeaderId(started.ChildLiveHeader.LiveId).QuestionareWorkFlow;
            // The child questionnaire carries an included-questionnaire rule whose
            // ParentLiveQuestionareId must be the parent run.
            Assert.Equal(parent.LiveHeaderId, IncludedQuestionare.FindIncludedQuestionareRule(child.Questionare).ParentLiveQuestionareId);

            // The child is answered with text "4" and the "Yes" option, advanced and saved
            // locally, so the handler finds it ready to finish.
            Question<FreeTextQuestionareQuestion>(child, "Unit temp").ProposedAnswer = "4";
            var seal = Question<MultiChoiceQuestionareQuestion>(child, "Door seal");
            seal.ProposedAnswer = seal.Options["Yes"];
            child.Next();
            Checklist.UpdateAndSave(child);
            // The handler is given the same step, question and item as the cache entry, so the
            // finish belongs to that item of the parent.
            Assert.True(await new IncludedWorkFlowHandler(child, user, HighStreet, parent.CurrentStep.Id, question.Id, item.Id).FinishLiveQuestionare(_ => { }));

            Assert.Equal("finished", (await Client.GetLive(child.LiveHeaderId, false)).Status);
        }

        [Fact]
        public async Task UploadsAPhotoAndDownloadsItWithTheChecklist()
        {
            var user = await SignIn("alice", "alice123");
            var wf = (await Open(user, HighStreet, "Food safety probes")).QuestionareWorkFlow;
            // The step and question ids are captured before the reopen, because photos are stored
            // under run, step and question.
            var (step, question) = (wf.CurrentStep.Id, Question<QuestionareQuestion>(wf, "Hot hold temp").Id);
            var photos = ServiceLocator.Current.GetInstance<IPhotoManager>();
            // A few bytes are enough here, since the test only checks that they come back
            // unchanged.
            var jpeg = new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
            photos.SavePhoto(jpeg, wf.LiveHeaderId, step, question);
            // Saving the run to the server sends the photo stored locally for it.
            await new StandardWorkFlowHandler(wf, user, HighStreet).SaveLiveQuestionareToServer(_ => { });

            // Removing both the photo and the local row makes the later GetImageData depend
            // entirely on what Open downloads.
            photos.Delete(wf.LiveHeaderId, step, question);
            Checklist.GetByLiveHeaderId(wf.LiveHeaderId).Delete();
            await Open(user, HighStreet, "Food safety probes");

            // The downloaded photo must equal the original bytes. The Delete after the check
            // removes it again.
            Assert.Equal(jpeg, photos.GetImageData(wf.LiveHeaderId, step, question));
            photos.Delete(wf.LiveHeaderId, step, question);
        }

        [Fact]
        public async Task FillsTheOfflineCacheWithChecklistsAndTheirChildren()
        {
            var user = await SignIn("alice", "alice123");

            // The progress callback ignores its counts, and the error callback returns false for
            // every exception.
            await new OfflineCache().FillOfflineCache(user.Id, HighStreet, Group, Client, CancellationToken.None, (i, n) => { }, ex => false);

            // Only these two checklists are cached for this user and store. The names are sorted
            // so order does not matter.
            Assert.Equal(new[] { "Closing checks", "Opening checks" }, OfflineCandidate.GetAllForGroup(Group).Select(c => c.Name).OrderBy(n => n));
            var opening = OfflineCandidate.GetAllForGroup(Group).Single(c => c.Name == "Opening checks");
            // The child is looked up by the opening checklist's published id, its step, question
            // and item ids, and the user, store and group. A non-null result shows the included
            // child was cached alongside its parent.
            Assert.NotNull(OfflineChild.Get(opening.PublishedId, Guid.Parse("b0000000-0000-4000-8000-000000000003"), Guid.Parse("c0000000-0000-4000-8000-000000000006"),
                Guid.Parse("c1000000-0000-4000-8000-000000000001"), Alice, HighStreet, Group));
        }

        [Fact]
        public async Task OfflineStartIsToldToTheServerWithItsFinish()
        {
            var user = await SignIn("bob", "bob123");
            // Filling the cache first lets the offline data source and the offline start below
            // work from local rows alone.
            await new OfflineCache().FillOfflineCache(user.Id, HighStreet, Group, Client, CancellationToken.None, (i, n) => { }, ex => false);
            var offline = await new OfflineChecklistsDataSource(HighStreet, user.Id, TimeZoneInfo.Utc, Group).RefreshDataAsync(false, CancellationToken.None);
            var checklist = await new OfflineLiveQuestionareDataSource(HighStreet, user)
                .LoadLiveAsync(offline.ChecklistModels.Single(c => c.Name == "Closing checks").GetRawChecklist(), false, _ => { });
            // LiveLocally marks a run that was started on the device and not on the server.
            Assert.True(checklist.LiveLocally);
            var wf = checklist.QuestionareWorkFlow;
            var locked = Question<MultiChoiceQuestionareQuestion>(wf, "Doors locked");
            locked.ProposedAnswer = locked.Options["Yes"];
            Question<FreeTextQuestionareQuestion>(wf, "Takings").ProposedAnswer = "Bob";
            wf.Next();
            Checklist.UpdateAndSave(wf);

            // The run was never started on the server, so this finish has to bring both the start
            // and the end to it, which the checks below confirm.
            Assert.True(await new StandardWorkFlowHandler(wf, user, HighStreet).FinishLiveQuestionare(_ => { }, true));

            // GetLive with true returns ChecklistData here. It is unpacked and searched for the
            // typed answer wrapped in CDATA.
            var live = await Client.GetLive(wf.LiveHeaderId, true);
            // The finished run is recorded on the server under Bob's id.
            Assert.Equal(("finished", Bob), (live.Status, live.UserId));
            Assert.Contains("<![CDATA[Bob]]>", ServiceLocator.Current.GetInstance<IZipHelper>().UnzipString(live.ChecklistData));
            // RecurRemain drops to 1, showing the offline finish counted against the checklist's
            // recurrence on the server.
            Assert.Equal(1, (await Candidates(user, HighStreet)).ChecklistModels.Single(c => c.Name == "Closing checks").RecurRemain);
        }

        [Fact]
        public async Task RefusedListIsReportedAsAServerError()
        {
            var result = await Candidates(await SignIn("bob", "bob123"), HarbourRoad); // not one of Bob's stores

            // A refused request is turned into a ServerError status with an empty list rather than
            // an exception.
            Assert.Equal(ChecklistsDataSourceRefreshStatus.ServerError, result.RefreshStatus);
            Assert.Empty(result.ChecklistModels);
        }

        [Fact]
        public async Task FinishWhileTheServerIsUnreachableKeepsTheChecklistToRetry()
        {
            var user = await SignIn("alice", "alice123");
            var wf = await OpenAndFillProbes(user);
            // Killing the whole process tree and waiting for it to exit makes every later request
            // fail.
            Server.Kill(true);
            Server.WaitForExit();

            // The failed finish is reported as false rather than thrown.
            Assert.False(await new StandardWorkFlowHandler(wf, user, HighStreet).FinishLiveQuestionare(_ => { }, true));

            // The local row survives and is marked Completed, so it is still there to be sent
            // again.
            Assert.True(Checklist.GetByLiveHeaderId(wf.LiveHeaderId).Completed);
        }

        /// <summary>
        /// Answers the one question of the first step and moves on. It returns the same workflow so
        /// callers can chain it.
        /// </summary>
        static QuestionareWorkFlow HotHolding(QuestionareWorkFlow wf)
        {
            Question<FreeTextQuestionareQuestion>(wf, "Hot hold temp").ProposedAnswer = "75";
            wf.Next();
            return wf;
        }

        /// <summary>
        /// Opens the probes checklist, answers both steps and saves the run locally. The IsFinished
        /// assertion stops any test that relies on a fully answered run from going on without one.
        /// </summary>
        async Task<QuestionareWorkFlow> OpenAndFillProbes(User user)
        {
            var wf = HotHolding((await Open(user, HighStreet, "Food safety probes")).QuestionareWorkFlow);
            Question<FreeTextQuestionareQuestion>(wf, "Display chiller temp").ProposedAnswer = "3";
            wf.Next();
            Assert.True(wf.IsFinished);
            Checklist.UpdateAndSave(wf);
            return wf;
        }
    }
}
