/*
 * Handles saving and finishing a child checklist opened from an included-checklist item, building
 * on the base handler's workflow, services and photo upload. Both operations look up the local
 * Checklist record by the workflow's live header id. A child marked as living locally is never
 * sent and counts as a success; any other child goes to the server through SendWorkflowToServer.
 * Outcomes are announced through SaveToServerComplete, FinishComplete or FinishOrSaveFailed.
 * Finishing also marks the record completed and saves changed store variables before any send.
 */
using System;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Api.Models;
using User = Cosmos.CalsaRo.Api.Models.User;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class IncludedWorkFlowHandler : BaseWorkFlowHandler, IWorkFlowHandler
    {

        /// <summary>
        /// The step, question and item ids locate the including question in the parent and are sent
        /// with FinishIncluded.
        /// </summary>
        Guid StepId { get; set; }
        Guid QuestionId { get; set; }

        Guid IncludedQuestionItemId { get; set; }

        public IncludedWorkFlowHandler(Cosmos.Questionare.QuestionareWorkFlow workFlow, User user, int storeId, Guid stepId, Guid questionId, Guid includedQuestionItemId) : base(workFlow, user, storeId)
        {
            this.StepId = stepId;
            this.QuestionId = questionId;
            this.IncludedQuestionItemId = includedQuestionItemId;
        }

        public event EventHandler<ExitQuestionareEventArgs> FinishComplete;

        public event EventHandler<ExitQuestionareEventArgs> SaveToServerComplete;

        public event EventHandler<ExitQuestionareEventArgs> FinishOrSaveFailed;

        /// <summary>
        /// The two public saves differ only in whether result events are raised; the progress
        /// callback is accepted but not passed on.
        /// </summary>
        public Task SaveLiveQuestionareToServer(Action<string> setProgressDetail)
        {
            return this.SaveLiveQuestionareToServer(setProgressDetail, true);
        }

        public Task SaveLiveQuestionareToServerNoResultCallback(Action<string> setProgressDetail)
        {
            return this.SaveLiveQuestionareToServer(setProgressDetail, false);
        }

        /// <summary>
        /// Writes the current workflow state to the local record only, with no server call and no
        /// events.
        /// </summary>
        public void SaveLiveQuestionareToDatabase()
        {
            Checklist.UpdateAndSave(this.GetLiveQuestionare());
        }

        private async Task SaveLiveQuestionareToServer(Action<string> setProgressDetail, bool callResultEvents)
        {
            var liveId = this.GetLiveQuestionare().LiveHeaderId;
            // Expects a local record for this live id to exist, since its LiveLocally flag is read
            // straight away.
            var checklist = Checklist.GetByLiveHeaderId(liveId);
            var success = false;
            if (checklist.LiveLocally)
            {
                this.Log.Information($"Not attempting to send child with liveid {liveId} to server as it was started offline");
                success = true;
            }
            else
            {
                success = await this.SendWorkflowToServer(checklist, false);
            }

            // The no-callback variant stops here, so no event is raised whether the send worked or
            // not.
            if (!callResultEvents)
            {
                return;
            }
            
            if (success)
            {
                this.SaveToServerComplete?.Invoke(this, new ExitQuestionareEventArgs(liveId, true));
            }
            else
            {
                this.FinishOrSaveFailed?.Invoke(this, new ExitQuestionareEventArgs(liveId, true));
            }
        }

        /// <summary>
        /// Setting sendToServer to false counts as success without contacting the server. The
        /// returned value always matches the event raised.
        /// </summary>
        public async Task<bool> FinishLiveQuestionare(Action<string> setProgressDetail, bool sendToServer = true)
        {
            var liveId = this.GetLiveQuestionare().LiveHeaderId;
            var checklist = Checklist.GetByLiveHeaderId(liveId);
            // Kept completed locally, so that a child not sent here (started offline, or the send
            // failed) is sent with its parent rather than dropped as unfinished.
            checklist.Completed = true;
            checklist.Replace();

            // Workflow variables changed during the checklist are saved for this store and group
            // before any send.
            this.StoreVariablesDataSource.SaveWorkflowChangedVariables(this.GetLiveQuestionare(), this.StoreId, this.User.GroupCode);

            var success = false;
            if (checklist.LiveLocally)
            {
                this.Log.Information($"Not attempting to send child with liveid {liveId} to server as it was started offline");
                success = true;
            }
            else
            {
                success = sendToServer ? await this.SendWorkflowToServer(checklist, true) : true;
            }

            if (success)
            {
                this.FinishComplete?.Invoke(this, new ExitQuestionareEventArgs(liveId, true));
            }
            else
            {
                this.FinishOrSaveFailed?.Invoke(this, new ExitQuestionareEventArgs(liveId, true));
            }

            return success;
        }

        /// <summary>
        /// Uploads the checklist's photos first, then calls FinishIncluded with the ids and XML
        /// when finished, or SaveLive with the XML otherwise. A non-OK status or any exception
        /// makes the result false and sends a failure event to the tracker. Timing covers the whole
        /// attempt, whatever its outcome.
        /// </summary>
        private async Task<bool> SendWorkflowToServer(Checklist checklist, bool finished)
        {
            this.Log.Information($"Sending included {checklist.LiveHeaderId} to server");
            var trackerMessage = "";

            var timinghandle = this.AnalyticsTracker.StartTiming("SendIncludedChecklistToServer",
                new System.Collections.Generic.Dictionary<string, string>()
                {
                    {"LiveHeaderId", checklist.LiveHeaderId},
                    {"ParentLiveHeaderId", checklist.ParentLiveHeaderId},
                    {"ChecklistName", checklist.Name},
                    {"Username", this.User.Username}
                });
            var client = ServiceLocator.Current.GetInstance<ICalsaRoApiClient>();

            var success = true;

            System.Collections.Generic.List<Tuple<Guid, Guid, Guid>> photoRefs = null;
            try
            {
                photoRefs = this.PhotoManager.GetPhotosForChecklist(new Guid(checklist.LiveHeaderId));
                // The progress text is discarded, because an included checklist shows no per-photo
                // progress.
                if (!await this.SendPhotosToServer(photoRefs, _ => {
                    // Intentionally left blank
                    return;
                }))
                {
                    throw new Exception("Failed sending photos for included checklist");
                }

                if (finished)
                {
                    var result = await client.FinishIncluded(new Guid(checklist.LiveHeaderId), new IncludedChecklistRequest
                    {
                        StepId = this.StepId,
                        QuestionId = this.QuestionId,
                        IncludedQuestionItemId = this.IncludedQuestionItemId,
                        UserGuid = this.User.UserGuid,
                        ChecklistData = checklist.Xml
                    });

                    if (result != System.Net.HttpStatusCode.OK)
                    {
                        success = false;
                        // Only a FinishIncluded failure records its status here; a non-OK SaveLive
                        // result leaves the tracked Error value empty.
                        trackerMessage = $"Failed sending included checklist, FinishIncluded returned status: {result.ToString()}";
                    }
                    else
                    {
                        // If result is OK, all is well, no further steps needed
                    }
                }
                else
                {
                    
                    var result = await client.SaveLive(new Guid(checklist.LiveHeaderId), checklist.Xml, this.User.UserGuid);

                    if (result != System.Net.HttpStatusCode.OK)
                    {
                        success = false;
                    }
                    else
                    {
                        // If result is OK, all is well, no further steps needed
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                trackerMessage = ex.Message;
            }

            // Timing is stopped before the outcome branch, so failed attempts are timed too.
            this.AnalyticsTracker.StopTiming(timinghandle);

            if (!success)
            {
                Log.Warning("Couldn't send included workflow to server");
                this.AnalyticsTracker.Track("SendIncludedChecklistFailed", new System.Collections.Generic.Dictionary<string, string>()
            {
                {"LiveHeaderId", checklist.LiveHeaderId},
                {"ChecklistName", checklist.Name},
                {"Username", this.User.Username},
                {"Error", trackerMessage}
                });

                return false;
            }

           
            // Local photos and the checklist record are deleted only after a successful finish. A
            // successful save keeps both, so later saves and the final finish can still find the
            // record.
            if (finished)
            {
                Log.Information("Sent to server OK, deleting local db record");
                // Delete all photos from this checklist now we've sent them to the server
                foreach (var photoRef in photoRefs)
                {
                    this.PhotoManager.Delete(photoRef.Item1, photoRef.Item2, photoRef.Item3);
                }
                checklist.Delete();
            }
            else
            {
                Log.Information("Sent to server OK");
            }
            
            return true;
        }
    }
}
