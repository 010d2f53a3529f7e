/*
 * Finishes or saves the live questionnaire of a workflow, first in the local database and then on
 * the server through the API client, and raises events to report the outcome. A finish marks the
 * local checklist completed, records one history row per live id, saves changed store variables,
 * and sends the checklist to the server if asked. SendWorkflowToServer handles both finishes and
 * saves. For a finish, it discards unfinished child checklists, registers a locally begun
 * checklist with the server before any finished children go out, sends photos and then the
 * checklist, and deletes the local photos and record only after success. Each finished child is
 * matched to an include-checklist item in the live questionnaire and sent by
 * SendRemainingIncludedChecklist.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Api.Models;
using User = Cosmos.CalsaRo.Api.Models.User;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.Questionare;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class StandardWorkFlowHandler : BaseWorkFlowHandler, IWorkFlowHandler
    {
	    /// <summary>
	    /// Compresses child and parent XML before the offline included-checklist calls.
	    /// </summary>
	    private IZipHelper _zipHelper;
		/// <summary>
		/// FinishComplete fires after a successful finish and SaveToServerComplete after a
		/// successful save that reports results. FinishOrSaveFailed fires for either failure. The
		/// flag in the event args is false for finishes and true for saves.
		/// </summary>
		public event EventHandler<ExitQuestionareEventArgs> FinishComplete;
		public event EventHandler<ExitQuestionareEventArgs> SaveToServerComplete;
		public event EventHandler<ExitQuestionareEventArgs> FinishOrSaveFailed;

	    public StandardWorkFlowHandler(QuestionareWorkFlow workFlow, User user, int storeId)
		    : base(workFlow, user, storeId)
	    {
		    _zipHelper = ServiceLocator.Current.GetInstance<IZipHelper>();
	    }

		public async Task<bool> FinishLiveQuestionare(Action<string> setProgressDetail, bool sendToServer = false)
		{
			var liveId = GetLiveQuestionare().LiveHeaderId;
			var checklist = Checklist.GetByLiveHeaderId(liveId);
			// The local record is marked completed and written back before any server call, so it
			// stays completed even if the send fails.
			checklist.Completed = true;
			checklist.Replace();

			//make a copy of the completed checklist for history purposes
			var comp = CompletedChecklist.GetForLiveId(liveId);
			// The history row is added only when none exists for this live id, so finishing the
			// same checklist again after a failed send does not create a second row.
			if (comp == null)
			{
				// TemplateId comes from the checklist, while UserId, GroupCode and StoreId come
				// from the handler's user and store.
				new CompletedChecklist
				{
					LiveId = liveId,
					FinishedDateUtc = DateTime.UtcNow,
					Name = checklist.Name,
					PublishedId = new Guid(checklist.PublishedHeaderId),
					TemplateId = checklist.TemplateId,
					FollowUpType = checklist.FollowUpType,
					UserId = User.Id,
					StoreId = StoreId,
					GroupCode = User.GroupCode
				}.Insert();
			}

			// Changed store variables are saved whether or not the checklist is then sent.
			StoreVariablesDataSource.SaveWorkflowChangedVariables(GetLiveQuestionare(), StoreId, User.GroupCode);

			// Without sendToServer, the finish counts as successful once the local updates are
			// done.
			var success = true;
			if (sendToServer)
			{
				success = await SendWorkflowToServer(checklist, true, progressDetail =>
				{
					setProgressDetail(progressDetail);
				});
			}

			if (success)
				FinishComplete?.Invoke(this, new ExitQuestionareEventArgs(liveId, false));

			else
				FinishOrSaveFailed?.Invoke(this, new ExitQuestionareEventArgs(liveId, false));

			return success;
		}

        public Task SaveLiveQuestionareToServer(Action<string> setProgressDetail)
        {
            return SaveLiveQuestionareToServer(setProgressDetail, true);
        }

        /// <summary>
        /// Runs the same save as SaveLiveQuestionareToServer but raises no result event either way.
        /// </summary>
        public Task SaveLiveQuestionareToServerNoResultCallback(Action<string> setProgressDetail)
        {
            return SaveLiveQuestionareToServer(setProgressDetail, false);
        }

        public void SaveLiveQuestionareToDatabase()
        {
            // Only the local copy is written; nothing goes to the server.
            Checklist.UpdateAndSave(GetLiveQuestionare());
        }

        private async Task SaveLiveQuestionareToServer(Action<string> setProgressDetail, bool callResultEvents)
        {
            var liveId = GetLiveQuestionare().LiveHeaderId;
            var checklist = Checklist.GetByLiveHeaderId(liveId);
            // A checklist begun locally is never sent by a save, so this returns without raising
            // any event.
            if (checklist.LiveLocally)
                return;

			var result = await SendWorkflowToServer(checklist, false, progressDetail =>
            {
                setProgressDetail(progressDetail);
            });

			if (callResultEvents == false)
                return;

			if (result)
				SaveToServerComplete?.Invoke(this, new ExitQuestionareEventArgs(liveId, true));

			else
				FinishOrSaveFailed?.Invoke(this, new ExitQuestionareEventArgs(liveId, true));
        }

        /// <summary>
        /// Returns true only when every required server call succeeded. Failures are recorded in
        /// success and trackerMessage, so the timing is stopped and the failure is tracked and
        /// logged once at the end.
        /// </summary>
        private async Task<bool> SendWorkflowToServer(Checklist checklist, bool finished, Action<string> setProgressDetail)
        {
			Log.Information($"Sending {checklist.LiveHeaderId} to server");
			Log.Debug($"PublishedHeaderId {checklist.PublishedHeaderId}");
			Log.Debug($"LiveDateUtc {checklist.LiveDateUtc.ToString("u")}");
			Log.Debug($"UserGuid {User.UserGuid}");

			// The timing handle is stopped after both the finish and the save paths, whether they
			// succeed or fail.
			var timinghandle = AnalyticsTracker.StartTiming("SendStandardChecklistToServer", new Dictionary<string, string>
            {
                { "LiveHeaderId", checklist.LiveHeaderId },
                { "PublishedHeaderId", checklist.PublishedHeaderId },
                { "ChecklistName", checklist.Name },
                { "Username", User.Username }
            });

            //get all the photo references
            var photoRefs = PhotoManager.GetPhotosForChecklist(new Guid(checklist.LiveHeaderId));

            var client = ServiceLocator.Current.GetInstance<ICalsaRoApiClient>();
            var success = true;
            var trackerMessage = "";
            // Set when the early StartOfflineLive call succeeds, so the finish step below does not
            // register the same checklist a second time.
            var offlineRegisteredWithServer = false;
            if (finished)
            {
                //check whether there are finished children for this live
                var children = Checklist.All().Where((x) => x.ParentLiveHeaderId != null && x.ParentLiveHeaderId == checklist.LiveHeaderId).ToList();
                // Children are checklists whose ParentLiveHeaderId equals this live id. Unfinished
                // ones are deleted locally and never sent.
                var unfinishedChildren = children.Where((x) => !x.Completed).ToList();

				foreach (var unfinished in unfinishedChildren)
                {
                    Log.Debug($"Child {unfinished.LiveHeaderId} is not Completed, deleting local copy");
                    unfinished.Delete();
                }
                
                var finishedChildren = children.Where((x) => x.Completed).ToList();

				// With no finished children, the parent skips the early registration and goes
				// straight to the send below.
				if (finishedChildren.Count > 0)
                {
					//we have some child checklists which need to be finished as well

					//for a candidate, we must start it on the server BEFORE trying to send any children
					//or photos
					if (checklist.LiveLocally)
                    {
						setProgressDetail.Invoke(Translator.Translate("Hud_Preparing"));
                        try
                        {
							// Dates are sent in the universal sortable "u" format, yyyy-MM-dd
							// HH:mm:ssZ.
							var code = await client.StartOfflineLive(checklist.PublishedHeaderId, checklist.LiveHeaderId, User.UserGuid.ToString(), checklist.StoreId, checklist.LiveDateUtc.ToString("u"));

							// Both 200 OK and 201 Created count as registered.
							if (code == HttpStatusCode.OK || code == HttpStatusCode.Created)
                            {
								//yes so we're confident we can finish the children
								//mark it as finished so we don't do this 2x
								offlineRegisteredWithServer = true;
                            }
                            else
                            {
								trackerMessage = $"{nameof(client.StartOfflineLive)} returned {code.ToString()} when preparing to send children";
								success = false;
                            }
                        }
                        catch (Exception ex)
                        {
							trackerMessage = $"Failed calling {nameof(client.StartOfflineLive)} when preparing to send children: {ex.Message}";
                            success = false;
                        }
                    }

					// If registration failed, no children are sent and success stays false, so the
					// parent itself is not sent either.
					if (success)
                    {
                        setProgressDetail.Invoke(Translator.Translate("Hud_ChildChecklists"));
                        // A single failed child makes the whole send fail, even though children
                        // that succeeded have already been deleted locally.
                        success = await FinishRemainingIncludedChecklists(checklist, finishedChildren);
                    }
                }
            }

            if (success)
            {
                try
                {
					if (finished)
                    {
                        // NotFound is only a starting value; every finish branch below either
                        // overwrites it or throws.
                        var finishCode = HttpStatusCode.NotFound;

                        //editing a saved local or offline candidate
                        if (checklist.LiveLocally && offlineRegisteredWithServer == false)
                        {
							// Reached only by a locally begun checklist with no finished children,
							// since one with finished children was either registered above or
							// never got this far.
							setProgressDetail.Invoke(Translator.Translate("Hud_Preparing"));

							finishCode = await client.StartOfflineLive(checklist.PublishedHeaderId, checklist.LiveHeaderId, User.UserGuid.ToString(), checklist.StoreId, checklist.LiveDateUtc.ToString("u"));

							// A throw here lands in the catch below, which stores its message as
							// trackerMessage.
							if (finishCode != HttpStatusCode.OK && finishCode != HttpStatusCode.Created)
								throw new Exception($"Failed finished checklist send due to StartOfflineLive error, {finishCode.ToString()}");
                        }

                        //send the photos
                        setProgressDetail.Invoke(Translator.Translate("Hud_SendingPhotos"));

						var photosSent = await SendPhotosToServer(photoRefs, progressDetail =>
						{
							setProgressDetail.Invoke(progressDetail);
						});

						// On a finish, a photo failure stops the send before the checklist itself
						// goes out.
						if (photosSent == false)
                        {
                            Log.Error("problem sending the photos during the finish process");
                            throw new Exception("Failed finished checklist send due to photo send failure");
                        }

						setProgressDetail.Invoke(Translator.Translate("Hud_SendingChecklist"));

						// Server-started checklists use FinishLive. Locally begun ones use
						// FinishOfflineLive, which also carries the store id, published id and
						// live date.
						if (checklist.LiveLocally == false)
                        {
                            finishCode = await client.FinishLive(new Guid(checklist.LiveHeaderId), checklist.Xml, User.UserGuid);
                        }
                        else
						{
							finishCode = await client.FinishOfflineLive(new Guid(checklist.LiveHeaderId), checklist.Xml, User.UserGuid, checklist.StoreId, checklist.PublishedHeaderId, checklist.LiveDateUtc.ToString("u"));
                        }

                        // Only 200 OK is accepted here, unlike the start call, which also accepts
                        // 201 Created.
                        if (finishCode != HttpStatusCode.OK)
                        {
                            success = false;
                            trackerMessage = $"Server returned {finishCode.ToString()}";
                            Log.Warning($"Workflow {checklist.LiveHeaderId} was sent to the server but not accepted");
                        }
                    }
                    else
                    {
                        //send the photos
						var photosSent = await SendPhotosToServer(photoRefs, progressDetail =>
						{
							setProgressDetail.Invoke(progressDetail);
						});
						// During a save, a photo failure is only logged, and the checklist is
						// still sent.
						if (photosSent == false)
                        {
							Log.Warning("problem sending the photos during the save process");
                        }

                        //send the checklist
                        setProgressDetail.Invoke(Translator.Translate("Hud_SendingChecklist"));
                        var code = await client.SaveLive(new Guid(checklist.LiveHeaderId), checklist.Xml, User.UserGuid);
                        // A non-OK save fails the send, but the local record is kept either way.
                        if (code != HttpStatusCode.OK)
                        {
                            success = false;
                            trackerMessage = $"Server returned {code.ToString()}";
                        }
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    trackerMessage = ex.Message;
                }
            }
            AnalyticsTracker.StopTiming(timinghandle);

            if(success == false)
            {
                Log.Warning($"Couldn't send workflow to server: {trackerMessage}");
                AnalyticsTracker.Track("SendStandardChecklistFailed", new Dictionary<string, string>
                {
                    { "LiveHeaderId", checklist.LiveHeaderId },
                    { "ChecklistName", checklist.Name },
                    { "Username", User.Username },
                    { "Error", trackerMessage }
                });

				return false;
            }

			Log.Information("Communicated with server OK");

            // Local photos and the checklist record are removed only after a successful finish; a
            // successful save keeps them.
            if (finished)
            {
				Log.Information("Send was ok, deleting local db record of finished checklist");

				//delete the photos
				foreach (var tup in photoRefs)
                    PhotoManager.Delete(tup.Item1, tup.Item2, tup.Item3);

				//delete the checklist
				checklist.Delete();
			}

            return true;
        }

        /// <summary>
        /// For each child, searches every step and question of the live questionnaire for a
        /// finished include-checklist item with a matching live id, and sends the child once for
        /// each match. A child with no matching item is neither sent nor deleted, and it does not
        /// change the result.
        /// </summary>
        private async Task<bool> FinishRemainingIncludedChecklists(Checklist parentChecklist, List<Checklist> remainingChildren)
        {
	        // The user guid is captured once as a string, and SendRemainingIncludedChecklist
	        // parses it back.
	        var usersGuidReleaseWorkaround = User.UserGuid.ToString();
            var success = true;
            foreach(var child in remainingChildren)
            {
                foreach (var step in GetLiveQuestionare().Steps.Values)
                {
                    foreach(var question in step.Questions.Values)
                    {
                        //is it an include checklist type question
                        if(question is IncludeChecklistQuestionareQuestion)
                        {
                            var includeChecklistQuestion = question as IncludeChecklistQuestionareQuestion;
                            foreach(var item in includeChecklistQuestion.Items.Values)
                            {
                                //this is a finished included checklist
                                if(item.Status == IncludeChecklistQuestionareQuestionItemStatus.Finished)
                                {
                                    // Items without a live id cannot be matched to a child and are
                                    // skipped.
                                    if(item.LiveHeaderId != null && item.LiveHeaderId.HasValue)
                                    {
                                        //is it THIS one?
                                        if(item.LiveHeaderId.Value.ToString() == child.LiveHeaderId)
                                        {
                                            //yes!
                                            Log.Information($"Will try to send remaining child with LiveId {child.LiveHeaderId}");

                                            //send it
                                            var sendDetails = new SendRemainingIncludedChecklistParams
                                            {
                                                ParentChecklist = parentChecklist,
                                                ChildChecklist = child,
                                                StepId = step.Id,
                                                QuestionId = includeChecklistQuestion.Id,
                                                IncludedQuestionItemId = item.Id,
                                                UserGuidStr = usersGuidReleaseWorkaround
                                            };

                                            // Children are sent one at a time. A failure is
                                            // recorded, and the loop carries on with the rest.
                                            var sendResult = await SendRemainingIncludedChecklist(sendDetails);
                                            if(sendResult == false)
                                            {
												Log.Warning($"Failed sending remaining child with LiveId {child.LiveHeaderId}");
                                                success = false;
                                            }
                                            else
                                            {
												Log.Information("Remaining child send was ok, deleting local db record of finished include checklist");
                                                // Only a child accepted by the server is deleted
                                                // locally; failed children stay for a later attempt.
                                                child.Delete();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Bundles the ids that tie a child checklist to the step, question and item of its parent.
        /// </summary>
        class SendRemainingIncludedChecklistParams
        {
            public Checklist ParentChecklist { get; set; }
            public Checklist ChildChecklist { get; set; }
            public Guid StepId { get; set; }
            public Guid QuestionId { get; set; }
            public Guid IncludedQuestionItemId { get; set; }
            public string UserGuidStr { get; set; }
            public override string ToString()
            {
                return $"[SendRemainingIncludedChecklistParams: ParentChecklist={ParentChecklist}, ChildChecklist={ChildChecklist}, StepId={StepId}, QuestionId={QuestionId}, IncludedQuestionItemId={IncludedQuestionItemId}, UserGuid={UserGuidStr}]";
            }
        }
        /// <summary>
        /// Any exception is logged and reported as false instead of being thrown to the caller.
        /// </summary>
        private async Task<bool> SendRemainingIncludedChecklist(SendRemainingIncludedChecklistParams details)
        {
            var userGuid = Guid.Parse(details.UserGuidStr);
            try
            {
                var client = ServiceLocator.Current.GetInstance<ICalsaRoApiClient>();

                // A server-started child needs only its photos and a FinishIncluded call; a
                // locally begun child is first started on the server through the offline calls.
                if (details.ChildChecklist.LiveLocally == false)
                {
                    //send the photos
                    var photoRefs = PhotoManager.GetPhotosForChecklist(new Guid(details.ChildChecklist.LiveHeaderId));
					// The progress callback is empty, so child photo progress is not shown.
					var photosSent = await SendPhotosToServer(photoRefs, progressDetail =>
					{
					});
					if (photosSent == false)
                        return false;
	
	                // Only 200 OK counts as success.
	                return await client.FinishIncluded(new Guid(details.ChildChecklist.LiveHeaderId), new IncludedChecklistRequest
                    {
                        StepId = details.StepId,
                        QuestionId = details.QuestionId,
                        IncludedQuestionItemId = details.IncludedQuestionItemId,
                        UserGuid = userGuid,
                        ChecklistData = details.ChildChecklist.Xml
                    }) == HttpStatusCode.OK;
                }
                else
                {
                    var offlineRequest = new OfflineIncludedChecklistRequest
                    {
                        StepId = details.StepId,
                        QuestionId = details.QuestionId,
                        IncludedQuestionItemId = details.IncludedQuestionItemId,
                        UserGuid = userGuid,
                        ChecklistData = details.ChildChecklist.Xml,
                        LiveDateUtc = details.ChildChecklist.LiveDateUtc.ToString("u"),
                        PublishedId = new Guid(details.ChildChecklist.PublishedHeaderId)
                    };
                    
                    //prepare the parent data which may be another included checklist
                    if (details.ParentChecklist.LiveLocally == false)
                    {
                        offlineRequest.ParentChecklistData = details.ParentChecklist.Xml;
                        offlineRequest.ParentLiveId = new Guid(details.ParentChecklist.LiveHeaderId);
                        offlineRequest.ParentPublishedId = new Guid(details.ParentChecklist.PublishedHeaderId);
                    }
                    else
                    {
                        offlineRequest.ParentChecklistData = details.ParentChecklist.Xml;
                        offlineRequest.ParentLiveId = new Guid(details.ParentChecklist.LiveHeaderId);
                        offlineRequest.ParentPublishedId = new Guid(details.ParentChecklist.PublishedHeaderId);
                        //this is a very special case, we need to use the store id, parentlivedateutc which are the same as the owning checklist
                        offlineRequest.StoreId = details.ParentChecklist.StoreId;
                        offlineRequest.ParentLiveDateUtc = details.ParentChecklist.LiveDateUtc.ToString("u");
                    }

					((IncludedChecklistRequest)offlineRequest).ChecklistData = _zipHelper.ZipString(((IncludedChecklistRequest) offlineRequest).ChecklistData);
					// The parent XML is compressed as well, and the same request object with
					// compressed data goes to both StartOfflineIncluded and FinishOfflineIncluded.
					offlineRequest.ParentChecklistData = _zipHelper.ZipString(offlineRequest.ParentChecklistData); 
					
                    //yep start it as well
                    var startCode = await client.StartOfflineIncluded(new Guid(details.ChildChecklist.LiveHeaderId), offlineRequest);

					//send the photos
					var photoRefs = PhotoManager.GetPhotosForChecklist(new Guid(details.ChildChecklist.LiveHeaderId));
					// Photos are sent after the start call, matching the order used for the
					// parent. The result depends only on the photo send and the finish call.
					var photosSent = await SendPhotosToServer(photoRefs, progressDetail =>
					{
					});
					if (photosSent == false)
                        return false;
                    
					// Only 200 OK from the finish counts as success.
					return await client.FinishOfflineIncluded(new Guid(details.ChildChecklist.LiveHeaderId), offlineRequest) == HttpStatusCode.OK;
                }
            }
            catch(Exception ex)
            {
				// The full exception text, including the stack trace, is logged before reporting
				// failure.
				Log.Error(ex.ToString());
                return false;
            }
        }
    }
}
