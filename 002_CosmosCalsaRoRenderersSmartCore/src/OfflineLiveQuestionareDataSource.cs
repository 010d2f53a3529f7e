/*
 * Opens a checklist for offline use by one user at a store. LoadLive first looks for an incomplete
 * checklist already saved for that user, store and published header, and returns it when it
 * carries a workflow. Otherwise it builds one from the cached offline candidate, provided that
 * candidate was validated within CachedAgeLimitDays or never validated. CanStartLive answers the
 * same question without loading anything. The logger and tracker are resolved from the
 * ServiceLocator in the constructor, so both must be registered before an instance is created.
 */
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using System;
using System.Collections.Generic;
using Cosmos.CalsaRo.Api.Models;
using User = Cosmos.CalsaRo.Api.Models.User;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.Questionare;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Linq;


namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class OfflineLiveQuestionareDataSource : ILiveQuestionareDataSource
    {
        protected Cosmos.CalsaRo.Renderers.SmartCore.Interfaces.ILogger Log { get; }

        /// <summary>
        /// Also read by OfflineChecklistsDataSource, so listing and loading apply the same cache
        /// age.
        /// </summary>
        public static readonly int CachedAgeLimitDays = 14;

        User _user;
        int _storeId;
        ITracker _tracker;


        public OfflineLiveQuestionareDataSource(int storeId, User user)
        {
            _storeId = storeId;
            _user = user;
            _tracker = ServiceLocator.Current.GetInstance<ITracker>();
            Log = ServiceLocator.Current.GetInstance<Cosmos.CalsaRo.Renderers.SmartCore.Interfaces.ILogger>();
        }

        /// <summary>
        /// LoadLive runs on the thread pool.
        /// </summary>
        public Task<Checklist> LoadLiveAsync(Checklist checklist, bool useNetwork, Action<bool> showProgressCallback)
        {
            return Task.Run(() => LoadLive(checklist, showProgressCallback));
        }


        /// <summary>
        /// Included checklists are not started offline, so callers get null.
        /// </summary>
        public LiveQuestionare StartIncludedOffline(Guid parentLiveId)
        {
            return null;
        }


        public bool CanStartLive(Checklist checklist)
        {
            Log.Debug($"Offline CanLoadLive {checklist.PublishedHeaderId}");

            // new Guid throws if PublishedHeaderId is not a GUID string. Only an incomplete saved
            // checklist that has a workflow counts here.
            var dbChecklist = Checklist.GetByPublishedHeaderIdForUserAtStore(new Guid(checklist.PublishedHeaderId), this._user.Id, _storeId).FirstOrDefault(dbc => !dbc.Completed);

            if (dbChecklist != null && dbChecklist.QuestionareWorkFlow != null)
            {
                return true;
            }

            // Here age is measured from ValidatedDate, matching the loading rule.
            var ageLimit = DateTime.UtcNow.AddDays(-CachedAgeLimitDays);
            var cachedChecklist = OfflineCandidate.GetAll(_user.Id, _storeId, _user.GroupCode).FirstOrDefault(x => x.PublishedId == new Guid(checklist.PublishedHeaderId) && (x.ValidatedDate > ageLimit || x.ValidatedDate.Year == DateTime.MinValue.Year));

            return cachedChecklist != null;
        }

        Checklist LoadLive(Checklist checklist, Action<bool> showProgressCallback)
        {
            Log.Information($"Offline LoadLive {checklist.PublishedHeaderId}");

            var dbChecklist = Checklist.GetByPublishedHeaderIdForUserAtStore(new Guid(checklist.PublishedHeaderId), _user.Id, _storeId).FirstOrDefault(dbc => !dbc.Completed);
            // A saved checklist replaces the one passed in, even if it has no workflow and must
            // still be filled from the cache below.
            if (dbChecklist != null)
            {
                Log.Information($"Found {checklist.PublishedHeaderId} in database");
                checklist = dbChecklist;
                _tracker.Track("OfflineLoadedChecklistFromLocalDatabase", new Dictionary<string, string>() {
                    { "PublishedHeaderId", checklist.PublishedHeaderId },
                    { "LiveHeaderId", checklist.LiveHeaderId },
                    { "ChecklistName", checklist.Name },
                    { "Username", _user.Username },
                    { "StoreId", _storeId.ToString() },
                });
            }

            if (checklist.QuestionareWorkFlow != null)
            {
                return checklist;
            }


            return LoadLiveFromOfflineTable(checklist);
        }

        Checklist LoadLiveFromOfflineTable(Checklist checklist)
        {
            var ageLimit = DateTime.UtcNow.AddDays(-CachedAgeLimitDays);
            var offlineCandidate = OfflineCandidate.GetAll(_user.Id, _storeId, _user.GroupCode).FirstOrDefault(x => x.PublishedId == new Guid(checklist.PublishedHeaderId) 
                                                                                                                    && (x.ValidatedDate > ageLimit || x.ValidatedDate.Year == DateTime.MinValue.Year));

            if (offlineCandidate == null)
            {
                return null;
            }

            // fake up a liveresult from the cache data
            var liveResult = new LiveQuestionare();
            liveResult.LiveDateUtc = DateTime.UtcNow;
            // A new LiveId is generated locally on each load from the cache, and the workflow
            // receives it below.
            liveResult.LiveId = Guid.NewGuid();
            liveResult.PublishedId = offlineCandidate.PublishedId;
            liveResult.UserId = _user.Id;
            liveResult.StoreId = offlineCandidate.StoreId;
            liveResult.Name = offlineCandidate.Name;
            liveResult.ChecklistData = offlineCandidate.ChecklistData;

            // ChecklistData is held compressed and is unzipped before the checklist is rebuilt
            // from it.
            var decompressedData = ServiceLocator.Current.GetInstance<IZipHelper>().UnzipString(liveResult.ChecklistData);
            checklist.UpdateFromLiveQuestionareResult(liveResult, _user.GroupCode, decompressedData);


            var workFlow = checklist.QuestionareWorkFlow;
            // If the cached data yields no workflow, nothing is inserted and null is returned.
            if (workFlow == null)
                return null;
            workFlow.LiveHeaderId = liveResult.LiveId;
            workFlow.PublishedHeaderId = liveResult.PublishedId;
            // The start date is given both as local time and as UTC, taken from the same instant.
            workFlow.SetDateStarted(liveResult.LiveDateUtc.ToLocalTime(), liveResult.LiveDateUtc);
            workFlow.LiveLocally = true;

            checklist.UpdateFromWorkFlow(workFlow);
            checklist.Started = true;
            checklist.LiveLocally = true;

            // LastChanged takes the cache date, not the load time.
            checklist.LastChanged = offlineCandidate.CachedDate;

            // The checklist is inserted only after it has been marked as started and live locally.
            checklist.Insert();

            return checklist;
        }



    }

}
