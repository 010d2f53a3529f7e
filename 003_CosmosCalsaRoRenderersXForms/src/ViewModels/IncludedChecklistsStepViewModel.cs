/*
 * Lists the child checklists attached to a step's include-checklist question, grouped by status,
 * and opens the one the user taps. A tap on a finished item does nothing. An unfinished item is
 * found in local storage by its live header id if it has one; otherwise it is fetched from the
 * server, or started on the server with a fallback to the cached offline template. Every
 * successful start links the item to the child's live id and status, saves the parent workflow and
 * pushes the child through the workflow manager. RefreshItems rebuilds both lists and recomputes
 * CanProgress from the mandatory items.
 */
using Acr.UserDialogs;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.Questionare;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class IncludedChecklistsStepViewModel : BaseStepViewModel
    {
        /// <summary>
        /// One view model per item of the step's include question; RefreshItems replaces the whole
        /// collection.
        /// </summary>
        private ObservableCollection<IncludedChecklistViewModel> _viewItems = new ObservableCollection<IncludedChecklistViewModel>();
        /// <summary>
        /// Holds only the non-empty status groups, in the order available, in progress, finished.
        /// </summary>
        private ObservableCollection<ChecklistGroup> _groupedItems = new ObservableCollection<ChecklistGroup>();
       
        private Command _checklistSelectCommand;
        /// <summary>
        /// Resolved once in the constructor; shown while the server is contacted, and each branch
        /// that leaves the server path dismisses it.
        /// </summary>
        IHud _hud;

        public IncludedChecklistsStepViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
            _hud = MvvmCross.Mvx.IoCProvider.Resolve<IHud>();
        }

        public override Task Initialize()
        {
            // Runs before base.Initialize and reads Step.Id, so Step must already be set when
            // Initialize is called.
            RefreshItems();

            return base.Initialize();
        }

        public ObservableCollection<IncludedChecklistViewModel> IncludedItems
        {
            get { return _viewItems; }
            set { this.SetProperty(ref _viewItems, value); }
        }

        public ObservableCollection<ChecklistGroup> GroupedItems
        {
            get { return _groupedItems; }
            set { this.SetProperty(ref _groupedItems, value); }
        }

        /// <summary>
        /// Built on first read and then reused; its parameter is the tapped
        /// IncludedChecklistViewModel.
        /// </summary>
        public Command ChecklistSelectCommand => _checklistSelectCommand ?? 
            (_checklistSelectCommand = new Command<IncludedChecklistViewModel>(async (obj) => await ExecuteIncludedChecklistSelect(obj)));

        /// <summary>
        /// Returns false if the base refuses and true if no item is in progress; otherwise it
        /// returns the user's answer. Example: statuses NotStarted, Started, Finished give a count
        /// of 1, so the dialog is shown.
        /// </summary>
        protected override async Task<bool> BeforeWorkFlowNextTriggered()
        {
            if (!await base.BeforeWorkFlowNextTriggered())
                return false;

            if (IncludedItems.Count(i => i.Status == IncludeChecklistQuestionareQuestionItemStatus.Started) > 0)
            {
                var dialog = MvvmCross.Mvx.IoCProvider.Resolve<IUserDialogs>();
                var userdata = new ConfirmConfig();
                userdata.SetMessage(XForms.Resources.AppResource.Dlg_IncludedStepNextConfirm);
                userdata.SetOkText(XForms.Resources.AppResource.Dlg_Continue);
                userdata.SetCancelText(XForms.Resources.AppResource.Dlg_Cancel);
             
                var confirm = await dialog.ConfirmAsync(userdata);
                return confirm;
            }
            return true;
        }

        /// <summary>
        /// Opens the checklist in this order: local copy, existing server copy, new server start,
        /// offline start from cached template.
        /// </summary>
        public async Task ExecuteIncludedChecklistSelect(IncludedChecklistViewModel checklistVm)
        {
            _log.Debug($"Selected included template {checklistVm.IncludedItem.QuestionareTemplateId}");

            // Finished items are never reopened; the tap only logs.
            if (checklistVm.IncludedItem.Status == IncludeChecklistQuestionareQuestionItemStatus.Finished)
            {
                _log.Debug("Selected a finished included checklist, nothing to do");
                return;
            }

            Checklist checklist = null;
            
            // do we already have the checklist?
            if (checklistVm.IncludedItem.LiveHeaderId != null)
            {
                // Local lookup by live header id; a null result falls through to the server path
                // below.
                checklist = Checklist.GetByLiveHeaderId(checklistVm.IncludedItem.LiveHeaderId.Value);
            }

            if (checklist == null)
            {
                _hud.Show(XForms.Resources.AppResource.Hud_Loading);

                var client = MvvmCross.Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();
                // The running parent workflow supplies the live and published header ids that the
                // child is attached to.
                var parentWorkflow = _workflowManager.GetCurrentWorkflow();

                if (checklistVm.IncludedItem.LiveHeaderId == null)
                {
                    var zipHelper = MvvmCross.Mvx.IoCProvider.Resolve<IZipHelper>();
                    // The serialized parent goes into the request as ChecklistData; the offline
                    // start later reads only the request's step, question and item ids.
                    var parentWorkFlowString = zipHelper.WorkFlowToString(parentWorkflow);

                    var includedRequest = new IncludedChecklistRequest
                    {
                        ChecklistData = parentWorkFlowString,
                        StepId = Step.Id,
                        QuestionId = checklistVm.QuestionId,
                        IncludedQuestionItemId = checklistVm.IncludedItem.Id,
                        UserGuid = User.UserGuid
                    };

                    // Used by the offline start to look up the cached child template.
                    var parentPublishedId = parentWorkflow.PublishedHeaderId;

                    // A parent that only lives on the device has no server copy to attach a child
                    // to, and without a network the server can't be asked, so both go straight to
                    // the offline start.
                    if (!parentWorkflow.LiveLocally && Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
                    {
                        _log.Debug($"Will call StartIncluded");

                        ResponseWithStatus<StartIncludedChecklistResponse> childStartResult = null;
                        StartIncludedChecklistResponse startResult = null;

                        try
                        {
                            // We only call the API when the parent checklist exists in the server and when we have network connectivity
                            // otherwise we just call the offline method that creates a new checklist locally based on the template
                            childStartResult = await client.StartIncluded2(parentWorkflow.LiveHeaderId, includedRequest);

                            // Only 201 and 200 are accepted; any other status is only logged and
                            // leaves startResult null.
                            if (childStartResult.StatusCode == HttpStatusCode.Created || childStartResult.StatusCode == HttpStatusCode.OK)
                            {
                                startResult = childStartResult.Data;

                                _log.Debug($"Start included result, parentLiveHeaderId = {startResult.ParentLiveHeader.LiveId}");
                                _log.Debug($"Start included result, childLiveHeaderId = {startResult.ChildLiveHeader.LiveId}");
                            }
                            else
                            {
                                _log.Debug("Unexpected status calling StartIncluded from server : " + childStartResult.StatusCode.ToString());
                            }
                        }
                        catch (WebException webEx)
                        {
                            // The offline start does not touch the HUD, so it is dismissed first;
                            // the method then returns, whether or not the offline start produced a
                            // checklist.
                            _log.Warning("WebException calling StartIncluded from server : " + webEx.Message);
                            _hud.Dismiss();
                            _log.Debug("Will try to start included offline");
                            StartIncludedOffline(includedRequest, parentPublishedId, parentWorkflow.LiveHeaderId, checklistVm.QuestionId, checklistVm.IncludedItem, out checklist);
                            return;
                        }
                        catch (Exception ex)
                        {
                            _log.Warning("Error calling StartIncluded from server : " + ex.Message);
                            _hud.Dismiss();
                            _log.Debug("Will try to start included offline");
                            StartIncludedOffline(includedRequest, parentPublishedId, parentWorkflow.LiveHeaderId, checklistVm.QuestionId, checklistVm.IncludedItem, out checklist);
                            return;
                        }

                        // Dismissed before caching; StartFetchedLiveQuestionare dismisses it
                        // again.
                        _hud.Dismiss();
                        try
                        {
                            var cache = MvvmCross.Mvx.IoCProvider.Resolve<IOfflineCache>();
                            // update offline cache
                            cache.SaveChildLiveQuestionareFromServer(startResult.ChildLiveHeader, startResult.ParentLiveHeader.PublishedId, User.GroupCode, Step.Id, checklistVm.QuestionId, checklistVm.IncludedItem.Id);
                        
                            // The status is forced to Started because the server has just created
                            // the child; the last-changed time is local time.
                            StartFetchedLiveQuestionare(startResult.ChildLiveHeader, parentWorkflow.LiveHeaderId, checklistVm.QuestionId, checklistVm.IncludedItem, out checklist, DateTime.Now, IncludeChecklistQuestionareQuestionItemStatus.Started);
                        }
                        catch
                        {
                            // Any exception from caching or opening the child is logged and
                            // swallowed here after dismissing the HUD.
                            _log.Debug("Couldn't start included questionare fetched from server.");
                            _hud.Dismiss();
                        }
                    }
                    else
                    {
                        // Reached when the parent lives only on the device or there is no
                        // internet.
                        _hud.Dismiss();
                        StartIncludedOffline(includedRequest, parentPublishedId, parentWorkflow.LiveHeaderId, checklistVm.QuestionId, checklistVm.IncludedItem, out checklist);
                    }
                }
                else
                {
                    _log.Information($"Will call GetLiveQuestionareByIdAsync");
                    try
                    {
                        // Re-reads the child the item already points to.
                        var includedChecklistLiveQuestionare = await client.GetLive(checklistVm.IncludedItem.LiveHeaderId.Value, true);
                        // An exact, case-sensitive string match; any other status opens the child.
                        if(includedChecklistLiveQuestionare.Status == "finished")
                        {
                            //Mark as finished
                            checklistVm.IncludedItem.Status = IncludeChecklistQuestionareQuestionItemStatus.Finished;
                            // Saving the parent persists the item's new status, and RefreshItems
                            // moves it into the finished group and rechecks CanProgress; no
                            // navigation happens.
                            _workflowManager.SaveWorkFlowToDatabase();
                            _hud.Dismiss();
                            RefreshItems();
                        }
                        else
                        {
                            // Keeps the item's current status rather than forcing Started.
                            StartFetchedLiveQuestionare(includedChecklistLiveQuestionare, parentWorkflow.LiveHeaderId, checklistVm.QuestionId, checklistVm.IncludedItem, out checklist, DateTime.Now, checklistVm.IncludedItem.Status);
                        }
                    }
                    catch
                    {
                        // There is no offline fallback here, so a child with a live id that is not
                        // stored locally can't be opened while the server fails.
                        _log.Debug("Couldn't get live questionare from server.");
                        _hud.Dismiss();
                    }
                }
            }
            else
            {
                _log.Debug($"Found included checklist {checklist.LiveHeaderId} in memory");
                // A local copy is opened directly, without any network call.
                IncludedChecklistReady(checklist, checklistVm.QuestionId, checklistVm.IncludedItem.Id);
            }
        }

        /// <summary>
        /// Expects the step to hold an include-checklist question, because the found question is
        /// used without a null check. Example: items NotStarted and Finished give GroupedItems
        /// [Available(1), Finished(1)]; the in-progress group is left out.
        /// </summary>
        public void RefreshItems()
        {
            // The setter replaces the collection and raises a property change.
            IncludedItems = GenerateItems(Step.Id, FindIncludedChecklistQuestion());

            // GroupedItems is cleared in place, so bindings keep the same collection instance.
            GroupedItems.Clear();

            var availableGroup = new ChecklistGroup(XForms.Resources.AppResource.Checklists_Available);
            foreach (var item in IncludedItems.Where(i => i.Status == IncludeChecklistQuestionareQuestionItemStatus.NotStarted))
            {
                availableGroup.Add(item);
            }
            if (availableGroup.Any())
                GroupedItems.Add(availableGroup);

            var inProgressGroup = new ChecklistGroup(XForms.Resources.AppResource.Checklists_InProgress);
            foreach (var item in IncludedItems.Where(i => i.Status == IncludeChecklistQuestionareQuestionItemStatus.Started))
            {
                inProgressGroup.Add(item);
            }
            if (inProgressGroup.Any())
                GroupedItems.Add(inProgressGroup);

            var finishedGroup = new ChecklistGroup(XForms.Resources.AppResource.Checklists_Finished);
            foreach (var item in IncludedItems.Where(i => i.Status == IncludeChecklistQuestionareQuestionItemStatus.Finished))
            {
                finishedGroup.Add(item);
            }
            if (finishedGroup.Any())
                GroupedItems.Add(finishedGroup);

            CheckIfStepCanProgress();
        }
       
        /// <summary>
        /// Links the item to the child's live id and the given status, then unzips the child's data
        /// into a local Checklist tied to the parent. It inserts the checklist and saves the parent
        /// workflow, which now holds the item's new link. The child is opened only if its workflow
        /// could be built.
        /// </summary>
        public void StartFetchedLiveQuestionare(LiveQuestionare childLiveHeader, Guid parentLiveHeaderId, Guid parentQuestionId, IncludeChecklistQuestionareQuestionItem includedChecklistItem, out Checklist checklist, DateTime dateChanged, IncludeChecklistQuestionareQuestionItemStatus status)
        {
            includedChecklistItem.LiveHeaderId = childLiveHeader.LiveId;
            includedChecklistItem.Status = status;

            var zipHelper = MvvmCross.Mvx.IoCProvider.Resolve<IZipHelper>();
            var workFlowString = zipHelper.UnzipString(childLiveHeader.ChecklistData);

            checklist = new Checklist(childLiveHeader, User.GroupCode, workFlowString);
            checklist.ParentLiveHeaderId = parentLiveHeaderId.ToString();
            checklist.Started = true;
            checklist.LastChanged = dateChanged;

            checklist.Insert();
            _workflowManager.SaveWorkFlowToDatabase();

            _hud.Dismiss();

            // Without a workflow the checklist stays stored but is not opened.
            if (checklist.QuestionareWorkFlow != null)
            {
                IncludedChecklistReady(checklist, parentQuestionId, includedChecklistItem.Id);
            }
        }

        /// <summary>
        /// The cast needs _workflowManager to be an MvvmCrossWorkflowManager or it throws
        /// InvalidCastException. The checklist's LiveHeaderId text must parse as a Guid.
        /// </summary>
        private void IncludedChecklistReady(Checklist checklist, Guid parentQuestionId, Guid includedQuestionItemId)
        {
            ((MvvmCrossWorkflowManager)_workflowManager).PushingViewModel = this;

            _workflowManager.PushNewIncludedChecklist(
                new Guid(checklist.LiveHeaderId),
                checklist.Name,
                checklist.QuestionareWorkFlow,
                Step.Id,
                parentQuestionId,
                includedQuestionItemId,
                User,
                StoreId);
        }


        /// <summary>
        /// Looks up the cached template for this parent, step, question, item, user, store and
        /// group. If there is none, or it is 180 days old or older, checklist is null and the item
        /// is left unchanged. Example: a template cached 200 days ago has CachedDate at or before
        /// the limit, so nothing starts.
        /// </summary>
        private void StartIncludedOffline(IncludedChecklistRequest includedRequest, Guid parentPublishedId, Guid parentLiveHeaderId, Guid parentQuestionId, IncludeChecklistQuestionareQuestionItem includedChecklistItem, out Checklist checklist)
        {
            var offlineChild = OfflineChild.Get(parentPublishedId, includedRequest.StepId, includedRequest.QuestionId, includedRequest.IncludedQuestionItemId, User.Id, StoreId, User.GroupCode);

            var limitAge = DateTime.UtcNow.AddDays(-180);
            if (offlineChild == null || offlineChild.CachedDate <= limitAge)
            {
                checklist = null;
                return;
            }
            
            // With no server, the live and published ids are both fresh Guids made on the device.
            var liveHeader = new LiveQuestionare();
            liveHeader.LiveDateUtc = DateTime.UtcNow;
            liveHeader.LiveId = Guid.NewGuid();
            liveHeader.PublishedId = Guid.NewGuid();
            liveHeader.UserId = User.Id;
            liveHeader.StoreId = StoreId;
            liveHeader.Name = offlineChild.Name;
            liveHeader.ChecklistData = offlineChild.ChecklistData;
            
            var zipHelper = MvvmCross.Mvx.IoCProvider.Resolve<IZipHelper>();
            var workFlowString = zipHelper.UnzipString(liveHeader.ChecklistData);
            checklist = new Checklist(liveHeader, User.GroupCode, workFlowString);
            checklist.ParentLiveHeaderId = parentLiveHeaderId.ToString();
            // Unlike the fetched path, this timestamp is in UTC.
            checklist.LastChanged = DateTime.UtcNow;
          
            var workFlow = checklist.QuestionareWorkFlow;
      
            workFlow.LiveHeaderId = liveHeader.LiveId;
            workFlow.PublishedHeaderId = liveHeader.PublishedId;
            // The local and UTC start dates come from the same instant.
            workFlow.SetDateStarted(liveHeader.LiveDateUtc.ToLocalTime(), liveHeader.LiveDateUtc);
            workFlow.LiveLocally = true; // When liveLocally we need to get the right published header to be able to replicate the questionare.
            
            _log.Information($"StartIncludedOffline, parentLiveHeaderId = {parentLiveHeaderId}, LiveId = {  liveHeader.LiveId}");

            // Set the template as child, so that we know that we are allowed to ignore logic rules
            var includedChecklistTemplate = Questionare.PublishingRules.IncludedQuestionare.FindIncludedQuestionareRule(workFlow.Questionare);
            if (includedChecklistTemplate != null)
            {
                // Points the rule at the parent's live header.
                includedChecklistTemplate.ParentLiveQuestionareId = parentLiveHeaderId;

                // Update HierachyId with new parent id
                // HierachyId example: Aa,1151-P~Ba,14ee-1~Ba,438dc13c-58a7-42f4-b0d2-e14ec668a929~Ja,Ba,1151-P,BaAa,e6d3d019-41bc-432a-92e1-7b53aa103eb1~Ba,878f6009-2ce9-4854-8b29-bec85c664640~Ja,Ba,14ee-1,Ja,Ba,438dc13c-58a7-42f4-b0d2-e14ec668a929
                includedChecklistTemplate.HierachyId = includedChecklistTemplate.HierachyId.Replace(Guid.Empty.ToString(), parentLiveHeaderId.ToString());
            }

            // Save offline 
            checklist.UpdateFromWorkFlow(workFlow);
            checklist.Started = true;
            checklist.LiveLocally = true;

            // The link and Started status reach storage through the parent save two lines below.
            includedChecklistItem.LiveHeaderId = liveHeader.LiveId;
            includedChecklistItem.Status = IncludeChecklistQuestionareQuestionItemStatus.Started;

            checklist.Insert();
            _workflowManager.SaveWorkFlowToDatabase();

            if (checklist.QuestionareWorkFlow != null)
            {
                IncludedChecklistReady(checklist, parentQuestionId, includedChecklistItem.Id);
            }
        }

        /// <summary>
        /// CanProgress is false when any mandatory item is unfinished; optional items never block.
        /// Example: a mandatory Finished item plus an optional Started item gives true, and no
        /// items at all also gives true.
        /// </summary>
        private void CheckIfStepCanProgress()
        {
            var canProgress = true;
            var question = FindIncludedChecklistQuestion();
            foreach (var item in question.Items.Values)
            {
                if (item.IsMandatory && item.Status != IncludeChecklistQuestionareQuestionItemStatus.Finished)
                {
                    canProgress = false;
                }
            }

            CanProgress = canProgress;
        }

        /// <summary>
        /// Creates one view model per item, in the order of the dictionary values, each carrying
        /// the question's id.
        /// </summary>
        private ObservableCollection<IncludedChecklistViewModel> GenerateItems(Guid stepId, IncludeChecklistQuestionareQuestion question)
        {
            var list = new ObservableCollection<IncludedChecklistViewModel>();
            foreach (var item in question.Items.Values)
            {
                list.Add(new IncludedChecklistViewModel(item, question.Id));
            }
            return list;
        }



        /// <summary>
        /// Returns the first question of the include type in the step's question values, or null
        /// when there is none.
        /// </summary>
        private IncludeChecklistQuestionareQuestion FindIncludedChecklistQuestion()
        {
            foreach (var question in Step.Questions.Values)
            {
                if (question is IncludeChecklistQuestionareQuestion)
                    return question as IncludeChecklistQuestionareQuestion;
            }
            return null;
        }
    }

}
