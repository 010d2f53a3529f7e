/*
 * Backs one included-checklist item inside a parent checklist. When the item is selected, it finds
 * or creates the child checklist and hands it to the renderer. Selection first looks for a local
 * checklist by the item's live header id. Failing that, it fetches an existing child from the
 * server, asks the server to start a new one, or builds one from a stored offline copy when the
 * parent lives locally or the start call fails. Each successful path records the child's live id
 * and status on the item, inserts the checklist, saves the parent workflow and opens the child
 * through InitiateWorkFlow.
 */
using Cosmos.Questionare;
using System;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Api.Models;
using User = Cosmos.CalsaRo.Api.Models.User;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class IncludedChecklistViewModel
    {
        private IWorkFlowRenderer _renderer;
        private IWorkFlowManager _workFlowManager;
        private IncludeChecklistQuestionareQuestionItem _includedChecklistItem;
        private Guid _parentLiveHeaderId;
        private Guid _questionId;
        private Guid _stepId;
        private bool _parentLiveLocally;
        private User _user;
        private int _storeId;
        private Checklist _checklist;
        private ILogger _log;

        public string Name
        {
            get
            {
                return _includedChecklistItem.Text;
            }
        }

        /// <summary>
        /// The renderer and workflow manager belong to the parent. The manager's current workflow
        /// is the parent checklist, which is serialized into requests and saved after the item is
        /// updated.
        /// </summary>
        public IncludedChecklistViewModel(IncludeChecklistQuestionareQuestionItem item, Guid parentLiveHeaderId, Guid stepId, Guid questionId, User user, int storeId, bool parentLiveLocally, IWorkFlowRenderer renderer, IWorkFlowManager workFlowManager)
        {
            this._includedChecklistItem = item;
            this._parentLiveHeaderId = parentLiveHeaderId;
            this._stepId = stepId;
            this._questionId = questionId;
            this._user = user;
            this._storeId = storeId;
            this._parentLiveLocally = parentLiveLocally;
            this._workFlowManager = workFlowManager;
            this._renderer = renderer;

            this._log = ServiceLocator.Current.GetInstance<ILogger>();
        }

        public IncludeChecklistQuestionareQuestionItemStatus Status
        {
            get
            {
                return this._includedChecklistItem.Status;
            }
        }

        /// <summary>
        /// Finished items are ignored. The busy indicator is shown only when no local checklist is
        /// found, and the branches below hide it on both success and failure.
        /// </summary>
        public async Task Selected()
        {
            this._log.Information($"Selected included template {this._includedChecklistItem.QuestionareTemplateId}");

            if (this._includedChecklistItem.Status == IncludeChecklistQuestionareQuestionItemStatus.Finished)
            {
                this._log.Information($"Selected a finished included checklist, nothing to do");
                return;
            }

            // Check if we've got a checklist in memory with this id
            if (this._includedChecklistItem.LiveHeaderId.HasValue)
            {
                // A null result here means there is no local record, so control falls through to
                // the server or offline paths.
                this._checklist = Checklist.GetByLiveHeaderId(this._includedChecklistItem.LiveHeaderId.Value);
            }

            if (this._checklist == null)
            {
                this._renderer.ShowBusyIndicator(BusyMessage.Loading);

                var apiClient = ServiceLocator.Current.GetInstance<ICalsaRoApiClient>();

                // With no live header id the child has never been started, so a new one has to be
                // created.
                if (!this._includedChecklistItem.LiveHeaderId.HasValue)
                {
                    // The whole parent workflow is converted to a string and sent as
                    // ChecklistData, along with the ids that locate the item within it.
                    var content = ServiceLocator.Current.GetInstance<IZipHelper>().WorkFlowToString(this._workFlowManager.GetCurrentWorkflow());

                    var includedChecklistRequest = new IncludedChecklistRequest
                    {
                        ChecklistData = content,
                        StepId = _stepId,
                        QuestionId = _questionId,
                        IncludedQuestionItemId = this._includedChecklistItem.Id,
                        UserGuid = this._user.UserGuid
                    };

                    // A parent that lives only locally has no server record, so the server is
                    // skipped and the child is built offline instead.
                    if (_parentLiveLocally == false)
                    {
                        this._log.Debug("Will call StartIncluded");
                        StartIncludedChecklistResponse response = null;
                        try
                        {
                            response = await apiClient.StartIncluded(this._parentLiveHeaderId, includedChecklistRequest);
                            // These lines read the response headers, so a null response or header
                            // throws into the catch below, which falls back to the offline start.
                            this._log.Information($"Start included result, parentLiveHeaderId = {response.ParentLiveHeader.LiveId}");
                            this._log.Information($"Start included result, childLiveHeaderId = {response.ChildLiveHeader.LiveId}");
                        }
                        catch (Exception ex)
                        {
                            _log.Warning("Error calling StartIncluded from server : " + ex.Message);
                            this._renderer.HideBusyIndicator();
                            this._log.Debug("Will try to start included offline");

                            var currentWorkflow = _workFlowManager.GetCurrentWorkflow();
                            var parentPublishedId = currentWorkflow.PublishedHeaderId;

                            // The offline copy is looked up using the parent's published header
                            // id, not its live id.
                            this.StartIncludedOffline(includedChecklistRequest, parentPublishedId);
                            return;
                        }


                        // Save child live header and child live header data to local db
                        try
                        {
                            // The child is cached locally together with the parent's published id,
                            // the group code and the step, question and item ids. A failure here
                            // or while starting the checklist only logs a warning and hides the
                            // busy indicator.
                            ServiceLocator.Current.GetInstance<IOfflineCache>().SaveChildLiveQuestionareFromServer(response.ChildLiveHeader, response.ParentLiveHeader.PublishedId, this._user.GroupCode, this._stepId, this._questionId, this._includedChecklistItem.Id);

                            this.StartFetchedLiveQuestionare(response.ChildLiveHeader, DateTime.Now, IncludeChecklistQuestionareQuestionItemStatus.InProgress);
                        }

                        catch
                        {
                            this._log.Warning("Couldn't start included questionare fetched from server.");
                            this._renderer.HideBusyIndicator();
                            return;
                        }

                    }
                    else
                    {
                        this._renderer.HideBusyIndicator();
                        var currentWorkflow = _workFlowManager.GetCurrentWorkflow();
                        var parentPublishedId = currentWorkflow.PublishedHeaderId;

                        this.StartIncludedOffline(includedChecklistRequest, parentPublishedId);
                        return;
                    }
                }
                else
                {
                    // Else checklist already exists on server
                    this._log.Debug("Will call GetLiveQuestionareByIdAsync");

                    try
                    {
                        // The item already has a live id, so the existing child is fetched from
                        // the server and started with the item's current status kept.
                        var liveHeaderAndLiveChecklistData = await apiClient.GetLive(this._includedChecklistItem.LiveHeaderId.Value, true);

                        this.StartFetchedLiveQuestionare(liveHeaderAndLiveChecklistData, DateTime.Now, this._includedChecklistItem.Status);
                    }
                    catch
                    {
                        this._log.Warning("Couldn't get live questionare from server.");
                        this._renderer.HideBusyIndicator();
                    }

                }
            }
            else
            {
                // A local checklist is reused as it is, with no server call and no busy indicator.
                this._log.Debug($"Found included checklist {this._checklist.LiveHeaderId} in memory");
                IncludedChecklistReady();
            }
        }

        /// <summary>
        /// Writes the child's live id and status onto the item before the checklist is built, so
        /// the parent workflow saved below holds the link to the child. The renderer is opened only
        /// if the unzipped data produced a workflow.
        /// </summary>
        public void StartFetchedLiveQuestionare(LiveQuestionare childLiveHeader, DateTime dateChanged, IncludeChecklistQuestionareQuestionItemStatus status)
        {
            this._includedChecklistItem.LiveHeaderId = childLiveHeader.LiveId;
            this._includedChecklistItem.Status = status;
            // ChecklistData arrives compressed; the unzipped text is what the Checklist
            // constructor parses.
            var decompressedChecklistData = ServiceLocator.Current.GetInstance<IZipHelper>().UnzipString(childLiveHeader.ChecklistData);

            this._checklist = new Checklist(childLiveHeader, this._user.GroupCode, decompressedChecklistData);
            this._checklist.ParentLiveHeaderId = this._parentLiveHeaderId.ToString();
            this._checklist.Started = true;
            this._checklist.LastChanged = dateChanged;
            this._checklist.Insert();
            this._workFlowManager.SaveWorkFlowToDatabase();
            this._renderer.HideBusyIndicator();

            if (this._checklist.QuestionareWorkFlow != null)
            {
                IncludedChecklistReady();
            }
        }

        private void IncludedChecklistReady()
        {
            this._renderer.InitiateWorkFlow(this._checklist, this._stepId, this._questionId, this._includedChecklistItem.Id);
        }

        /// <summary>
        /// Builds a brand-new child entirely on the device. It gets fresh random live and published
        /// ids, a start time of now in UTC, and data from an offline copy matched by parent
        /// published id, step, question, item, user, store and group code. If no copy exists it
        /// returns having done nothing, and the busy indicator is already hidden by both callers.
        /// </summary>
        private void StartIncludedOffline(IncludedChecklistRequest includedRequest, Guid parentPublishedId)
        {
            var offlineQuestionare = OfflineChild.Get(parentPublishedId, includedRequest.StepId,
                includedRequest.QuestionId, includedRequest.IncludedQuestionItemId, _user.Id,
                _storeId, _user.GroupCode);

            if (offlineQuestionare == null)
            {
                return;
            }

            var childLiveHeader = new LiveQuestionare();
            childLiveHeader.LiveDateUtc = DateTime.UtcNow;
            childLiveHeader.LiveId = Guid.NewGuid();
            childLiveHeader.PublishedId = Guid.NewGuid();
            childLiveHeader.UserId = _user.Id;
            childLiveHeader.StoreId = _storeId;
            childLiveHeader.Name = offlineQuestionare.Name;
            childLiveHeader.ChecklistData = offlineQuestionare.ChecklistData;

            var decompressedChecklistData = ServiceLocator.Current.GetInstance<IZipHelper>().UnzipString(childLiveHeader.ChecklistData);

            this._checklist = new Checklist(childLiveHeader, this._user.GroupCode, decompressedChecklistData);
            this._checklist.ParentLiveHeaderId = this._parentLiveHeaderId.ToString();
            this._checklist.LastChanged = DateTime.UtcNow;

            var childWorkFlow = this._checklist.QuestionareWorkFlow;
            childWorkFlow.LiveHeaderId = childLiveHeader.LiveId;
            childWorkFlow.PublishedHeaderId = childLiveHeader.PublishedId;
            // The local start time is derived from the same UTC value, so the two recorded times
            // always agree.
            childWorkFlow.SetDateStarted(childLiveHeader.LiveDateUtc.ToLocalTime(), childLiveHeader.LiveDateUtc);
            childWorkFlow.LiveLocally = true;

            this._log.Information($"StartIncludedOffline, parentLiveHeaderId = {this._parentLiveHeaderId}, LiveId = {childLiveHeader.LiveId}");
            // When the child's questionnaire has an included-questionnaire rule, the rule is
            // pointed at the real parent. Its parent id is set, and each occurrence of the
            // empty-Guid text in HierachyId is replaced with the parent's live id.
            var includedQuestionaireRule = Cosmos.Questionare.PublishingRules.IncludedQuestionare.FindIncludedQuestionareRule(childWorkFlow.Questionare);
            if (includedQuestionaireRule != null)
            {
                includedQuestionaireRule.ParentLiveQuestionareId = this._parentLiveHeaderId;
                includedQuestionaireRule.HierachyId = includedQuestionaireRule.HierachyId.Replace(Guid.Empty.ToString(), this._parentLiveHeaderId.ToString());
            }

            // Copies the new ids, start dates and rule changes from the workflow back into the
            // checklist before it is stored.
            this._checklist.UpdateFromWorkFlow(childWorkFlow);
            this._checklist.Started = true;
            // IncludedWorkFlowHandler reads this flag on the stored checklist to skip sending the
            // child to the server on save and finish.
            this._checklist.LiveLocally = true;
            this._includedChecklistItem.LiveHeaderId = childLiveHeader.LiveId;
            this._includedChecklistItem.Status = IncludeChecklistQuestionareQuestionItemStatus.InProgress;

            // The child is inserted before the parent is saved, so the parent record never points
            // at a live id that has no local checklist.
            this._checklist.Insert();
            this._workFlowManager.SaveWorkFlowToDatabase();
            if (this._checklist.QuestionareWorkFlow != null)
            {
                IncludedChecklistReady();
            }

        }
    }
}
