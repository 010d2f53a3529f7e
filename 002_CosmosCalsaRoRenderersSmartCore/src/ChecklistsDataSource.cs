/*
 * Loads the live checklist candidates for one group, store and user, either from the API or from
 * an in-memory copy of the last API response, and turns them into display rows. RefreshDataAsync
 * picks the path. The server path stores each successful response in a static dictionary keyed by
 * group, store and user, and the cache path reads from it while the entry is under five minutes
 * old. The cache path checks the stored candidates against completions recorded locally since
 * then, to drop or reset candidates that have finished. Both paths merge the checklists with local
 * data through the base class, then append checklists started by other users, oldest first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core.IoC;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class ChecklistsDataSource : ChecklistsDataSourceBase, IChecklistsDataSource
    {
        public ChecklistsDataSource( int storeId, int userId, TimeZoneInfo storeTimeZone, string groupCode )
            : base( storeId, userId, storeTimeZone, groupCode )
        {
        }

        /// <summary>
        /// When getFromServer is true, the API is always called. When it is false, the cache is
        /// read, and the cache path itself falls back to the API if it has no fresh entry. The
        /// requestId is made once here and passed down, so the log lines, the API call and any
        /// error report share it.
        /// </summary>
        public override async Task<ChecklistsRefreshResult> RefreshDataAsync( bool getFromServer, CancellationToken cancellationToken = default )
        {
            Guid requestId = Guid.NewGuid();
            Log.Debug( $"refreshdataasync userid {_userId} storeid {_storeId}, requestId {requestId}" );

            if ( getFromServer )
            {
                Log.Debug( "refreshdataasync get from server" );
                return await RefreshDataFromServerAsync( requestId, cancellationToken ).ConfigureAwait( false );
            }
            else
            {
                Log.Debug( "refreshdataasync get local" );
                return await RefreshDataFromCacheAsync( requestId, cancellationToken ).ConfigureAwait( false );
            }
        }        

        /// <summary>
        /// API failures do not escape this method. Cancellation, network errors and other errors
        /// become a status, and a result is still returned, built from an empty checklist list
        /// merged with local data.
        /// </summary>
        async Task<ChecklistsRefreshResult> RefreshDataFromServerAsync( Guid requestId, CancellationToken cancellationToken )
        {
            ICalsaRoApiClient client = ServiceLocator.Current.GetInstance<ICalsaRoApiClient>();
            LiveCandidatesResponse candidatesData = null;
            ChecklistsDataSourceRefreshStatus status = ChecklistsDataSourceRefreshStatus.DownloadedOk;

            try
            {
                candidatesData = await client.GetLiveCandidatesAsync( _userId, _storeId, null, requestId, cancellationToken ).ConfigureAwait( false );

                
            }
            catch ( OperationCanceledException )
            {
                status = ChecklistsDataSourceRefreshStatus.Cancelled;
            }
            catch ( Exception ex )
            {
                Log.Error (ex.Message);

                // Only the exception itself and its direct inner exception are checked, so a
                // WebException nested any deeper is counted as a server error.
                System.Net.WebException webEx = ex as System.Net.WebException;
                if ( webEx == null && ex.InnerException != null )
                {
                    webEx = ex.InnerException as System.Net.WebException;
                }
                if ( webEx != null )
                {
                    Log.Debug (webEx.Message);
                    status = ChecklistsDataSourceRefreshStatus.NetworkError;
                }
                else
                {
                    status = ChecklistsDataSourceRefreshStatus.ServerError;
                }
                // If the tracker lookup gives null, reporting is skipped. Cancellations never
                // reach this point because the earlier catch handles them.
                ITracker tracker = ServiceLocator.Current.GetInstance<ITracker>();
                if ( tracker != null )
                {
                    var data = new Dictionary<string, string>();
                    if ( status == ChecklistsDataSourceRefreshStatus.ServerError )
                        data.Add( "Msg", "RefreshDataAsync ServerError" );
                    else if ( status == ChecklistsDataSourceRefreshStatus.NetworkError )
                        data.Add( "Msg", "RefreshDataAsync NetworkError" );
                    data.Add( "Group", _groupCode );
                    data.Add( "UserId", _userId.ToString() );
                    data.Add( "StoreId", _storeId.ToString() );
                    data.Add( "RequestId", requestId.ToString() );
                    tracker.HandledError( ex, data );
                }
            }           
            
            var checklists = new List<DB.Checklist>();
            IList<TemplateCategory> modules = null;

            // After a failed call candidatesData is still null, so nothing is cached and any
            // earlier cache entry for this key stays in place.
            if ( candidatesData != null )
            {
                // The entry is stamped with the current UTC time, which starts the five-minute
                // window that RefreshDataFromCacheAsync uses.
                CacheServerResponse( new CachedServerResult( candidatesData )
                {
                } );

                // The offline cache is given the whole candidate list together with the group, so
                // module ids can be applied to it after the modules are saved.
                if ( candidatesData.Modules != null )
                {
                    modules = candidatesData.Modules;
                    SaveModulesAndCategories( candidatesData.Modules, _groupCode );
                    ServiceLocator.Current.GetInstance<IOfflineCache>()
                                  .ApplyModuleIdsToOfflineCandidates( candidatesData.Candidates, _groupCode );
                }

                foreach ( ChecklistCandidate candidate in candidatesData.Candidates )
                {
                    var newChecklist = CreateChecklistFromCandidate( candidate );

                    Log.Information( $"published header {newChecklist.PublishedHeaderId} name {newChecklist.Name}, started = {newChecklist.Started}, completed = {newChecklist.Completed}, finalised = {newChecklist.IsFinalised}, liveid = {newChecklist.LiveHeaderId}" );

                    checklists.Add( newChecklist );
                }
            }

            //hydrate the tree

            Log.Information( $"Got {checklists.Count} live candidates" );

            List<DB.TemplateCategory> allCategories = null;
            List<DB.TemplateCategory> modulesToDisplay = null;
            // Categories are loaded from the local store only when the response carried modules.
            // After a failed call, or a response without modules, both lists stay null when passed
            // on.
            if ( modules != null )
            {
                allCategories = DB.TemplateCategory.All()
                                                .Where( t => t.GroupCode == _groupCode )
                                                .ToList();
                // Categories with no parent are the top-level modules to display.
                modulesToDisplay = allCategories.Where( t => t.ParentId == null ).ToList();
            }

            // The server path passes false as the fourth argument, while the cache path passes
            // true; what the flags mean is decided by the base class.
            IList<IChecklistModel> tableData = MergeLocalAndServerChecklists( checklists, modulesToDisplay, false, false );

            //other users checklists

            if ( candidatesData != null && candidatesData.OtherChecklists != null )
            {
                // These rows are added after the merge, so they always follow the merged rows,
                // sorted by LiveDateUtc ascending.
                foreach ( ChecklistStartedByOtherUser otherChecklist in candidatesData.OtherChecklists.OrderBy( x => x.LiveDateUtc ) )
                {
                    tableData.Add( new OtherUserChecklistModel( otherChecklist ) );
                }
            }

            return new ChecklistsRefreshResult( tableData, allCategories, status );
        }

        /// <summary>
        /// Static, so it is shared by every instance in the process. Entries are keyed by
        /// GetCacheKey. Nothing here removes an entry; a later server response for the same key
        /// overwrites it. ConcurrentDictionary lets concurrent refreshes read and write it.
        /// </summary>
        static ConcurrentDictionary<string, CachedServerResult> CachedResponses =
            new ConcurrentDictionary<string, CachedServerResult>();

        /// <summary>
        /// Pairs one API response with the UTC time it was stored, and that time drives the
        /// five-minute expiry.
        /// </summary>
        public class CachedServerResult
        {
            public CachedServerResult( LiveCandidatesResponse results )
            {
                CachedDateUtc = DateTime.UtcNow;
                Response = results;
            }

            public DateTime CachedDateUtc { get; set; }
            public LiveCandidatesResponse Response { get; set; }
        }

        /// <summary>
        /// Makes no network call while a fresh entry exists and then always reports DownloadedOk.
        /// With no entry, or an entry five minutes old or more, it runs the server path instead and
        /// returns that path's status.
        /// </summary>
        public async Task<ChecklistsRefreshResult> RefreshDataFromCacheAsync( Guid requestId,
                                                                              CancellationToken cancellationToken )
        {
            string key = GetCacheKey();
            CachedServerResult entry = null;
            // An entry cached at time T is used before T plus five minutes. At exactly T plus five
            // minutes the comparison is true and the server is called.
            if ( !CachedResponses.TryGetValue( key, out entry ) ||
                 entry.CachedDateUtc + TimeSpan.FromMinutes( 5 ) <= DateTime.UtcNow )
            {
                return await RefreshDataFromServerAsync( requestId, cancellationToken ).ConfigureAwait( false );
            }

            // These are the completions recorded locally since the response was cached. They count
            // recurrences used up after the server last reported RecurRemain.
            IEnumerable<DB.CompletedChecklist> allCompletedChecklistsSinceCache =
                DB.CompletedChecklist.GetSinceDate( entry.CachedDateUtc );
            var checklists = new List<DB.Checklist>();

            foreach ( ChecklistCandidate candidate in entry.Response.Candidates )
            {
                Log.Debug( $"Cached candidate {candidate.PublishedId} {candidate.Name}, liveid {candidate.LiveId}" );

                // A candidate that has not been started is dropped if its schedule has ended or
                // its remaining recurrences are used up.
                if ( candidate.LiveId == null )
                {
                    // candidate hasnt been started yet

                    // is its schedule over?
                    if ( candidate.ScheduleEndDateUtc != null && candidate.ScheduleEndDateUtc < DateTime.UtcNow )
                    {
                        Log.Debug(
                            $"Ignoring candidate {candidate.PublishedId} {candidate.Name} due to outside its schedule" );
                        continue;
                    }

                    // is it max recurrences? Its ok if its still ongoing

                    if ( candidate.RecurRemain != -1 )
                    {
                        // A RecurRemain of -1 skips this check. For example, RecurRemain 2 with
                        // two local completions since caching gives 0, so the candidate is
                        // skipped; with one completion it is kept.
                        int completedCount =
                            allCompletedChecklistsSinceCache.Count( c => c.PublishedId == candidate.PublishedId );
                        if ( candidate.RecurRemain - completedCount <= 0 )
                        {
                            Log.Debug(
                                $"Ignoring candidate {candidate.PublishedId} {candidate.Name} due to no more recurrence count" );
                            continue;
                        }
                    }
                }

                // If a started candidate has a local completion for its live id, the same schedule
                // and recurrence checks apply. If it passes them, its live data is cleared so it
                // shows as not started rather than as the finished instance.
                if ( candidate.LiveId != null )
                {
                    DB.CompletedChecklist justCompleted = DB.CompletedChecklist.GetForLiveId( candidate.LiveId.Value );
                    if ( justCompleted != null )
                    {
                        Log.Debug(
                            $"Candidate {candidate.PublishedId} {candidate.Name}, liveid {candidate.LiveId} completed at {justCompleted.FinishedDateUtc}" );

                        // its now finished - is it needing clearing? e.g. it could have been ongoing but no longer available due to no refresh etc

                        // is its schedule over?
                        if ( candidate.ScheduleEndDateUtc != null && candidate.ScheduleEndDateUtc < DateTime.UtcNow )
                        {
                            Log.Debug(
                                $"Ignoring just-finished candidate {candidate.PublishedId} {candidate.Name} due to outside its schedule" );
                            continue;
                        }

                        // is it max recurrences?
                        if ( candidate.RecurRemain != -1 )
                        {
                            int completedCount =
                                                allCompletedChecklistsSinceCache.Count( c =>
                                                     c.PublishedId == candidate.PublishedId );
                            if ( candidate.RecurRemain - completedCount <= 0 )
                            {
                                Log.Debug(
                                    $"Ignoring just-finished candidate {candidate.PublishedId} {candidate.Name} due to no more recurrence count" );
                                continue;
                            }
                        }

                        Log.Debug(
                            $"Clearing live data for just-finished candidate {candidate.PublishedId} {candidate.Name}, liveid {candidate.LiveId}" );

                        // This changes the candidate object held inside the cached response, so
                        // later reads of the same entry see it as unstarted and skip this
                        // completion lookup.
                        candidate.LiveId = null;
                        candidate.LiveDateUtc = null;
                    }
                }

                var newChecklist = CreateChecklistFromCandidate( candidate );

                Log.Information( $"published header {newChecklist.PublishedHeaderId} name {newChecklist.Name}, started = {newChecklist.Started}, completed = {newChecklist.Completed}, finalised = {newChecklist.IsFinalised}, liveid = {newChecklist.LiveHeaderId}" );

                checklists.Add( newChecklist );
            }

            //hydrate the tree

            List<DB.TemplateCategory> allCategories = null;
            List<DB.TemplateCategory> modulesToDisplay = null;
            // This depends on the modules in the cached response, and unlike the server path it
            // does not save them again.
            if ( entry.Response.Modules != null )
            {
                allCategories = DB.TemplateCategory.All()
                                                   .Where( t => t.GroupCode == _groupCode )
                                                   .ToList();
                modulesToDisplay = allCategories.Where( t => !t.ParentId.HasValue )
                                                .ToList();
            }

            // Passes true as the fourth argument, where the server path passes false.
            IList<IChecklistModel> tableData = MergeLocalAndServerChecklists( checklists, modulesToDisplay, false, true );
            
            //other users checklists

            if ( entry.Response.OtherChecklists != null )
            {
                foreach ( ChecklistStartedByOtherUser otherChecklist in entry.Response.OtherChecklists.OrderBy( x => x.LiveDateUtc ) )
                {
                    tableData.Add( new OtherUserChecklistModel( otherChecklist ) );
                }
            }

            return new ChecklistsRefreshResult( tableData, allCategories, ChecklistsDataSourceRefreshStatus.DownloadedOk );
        }

        /// <summary>
        /// Calls the API fresh, without reading or updating the cache. Returns a model for the
        /// first candidate whose PublishedId matches, or null when none matches or the call throws.
        /// </summary>
        public override async Task<IChecklistModel> ValidateLiveCandidateAsync (DateTime liveTime, Guid publishedHeader)
        {
            Log.Debug($"ValidateLiveCandidateAsync {publishedHeader.ToString()}");

            ICalsaRoApiClient client = ServiceLocator.Current.GetInstance<ICalsaRoApiClient> ();
            try
            {
                // No request id and no cancellation token are passed, so this call cannot be
                // cancelled from outside.
                LiveCandidatesResponse data = await client.GetLiveCandidatesAsync (_userId, _storeId, null, null, default(CancellationToken)).ConfigureAwait (false);
                Log.Debug("ValidateLiveCandidateAsync fetch completed");

                foreach (ChecklistCandidate candidate in data.Candidates)
                {
                    if (publishedHeader == candidate.PublishedId)
                    {
                        Log.Debug($"PublishedHeaderid {publishedHeader.ToString()} is valid");

                        return new ChecklistModel(CreateChecklistFromCandidate(candidate));
                    }
                }
                return null;
            }
            catch
            { 
                // dodge the rethrowing of the exception, as its probably due to network issues. In this
                // case, just fail the attempt of the checklist
                return null;
            }            
        }

        /// <summary>
        /// Overwrites any existing entry for the same group, store and user, which also resets its
        /// cache time.
        /// </summary>
        void CacheServerResponse( CachedServerResult toCache )
        {
            string key = GetCacheKey();
            CachedResponses[key] = toCache;
        }

        /// <summary>
        /// For example, group "AB", store 12 and user 7 give "AB_12_7".
        /// </summary>
        string GetCacheKey()
        {
            return $"{_groupCode}_{_storeId}_{_userId}";
        }
    }
}
