/*
 * Loads a live checklist for a user at a store, first from the local database and otherwise by
 * starting it on the server. LoadLiveAsync looks for an uncompleted stored copy by published
 * header id and returns it when its workflow is already present. Otherwise, if the network may be
 * used, LoadLiveFromServer starts the live run, saves it to the offline cache and the local
 * database, unzips the checklist data and downloads its photos. The logger, tracker and photo
 * manager are resolved once in the constructor; the API client, cache and zip helper are resolved
 * on each server load.
 */
using Cosmos.CalsaRo.Api.Models;
using User = Cosmos.CalsaRo.Api.Models.User;
using Photo = Cosmos.CalsaRo.Api.Models.Photo;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class LiveQuestionareDataSource : ILiveQuestionareDataSource
    {
        private ITracker _tracker;
        protected ILogger Log { get; }
        private User _user;
        private int _storeId;
        private IPhotoManager _photoManager;

        public LiveQuestionareDataSource(int storeId, User user)
        {
            this._storeId = storeId;
            this._user = user;
            this._photoManager = ServiceLocator.Current.GetInstance<IPhotoManager>();
            this._tracker = ServiceLocator.Current.GetInstance<ITracker>();

            this.Log = ServiceLocator.Current.GetInstance<ILogger>();
        }

        public async Task<Checklist> LoadLiveAsync(Checklist checklist, bool useNetwork, Action<bool> showProgressCallback)
        {
            // When using Include*Reference, there are properties that cannot be read,
            // like checklist.QuestionareWorkFlow
            // That is why we need to look again here and get the checklist with all its references resolved
            {
                Log.Information(string.Format("Selected {0}", checklist.PublishedHeaderId));
                // Guid.Parse throws if PublishedHeaderId is not a valid Guid. Completed stored
                // copies are skipped, so a finished run is never reopened here.
                var storedChecklist = Checklist.GetByPublishedHeaderIdForUserAtStore(Guid.Parse(checklist.PublishedHeaderId),
                    _user.Id, _storeId).FirstOrDefault(dbc => dbc.Completed == false);
                // A stored copy without a workflow still replaces the passed checklist, so the
                // server load below works on the stored row's category and module data.
                if (storedChecklist != null)
                {
                    Log.Information(string.Format("Found {0} in database", checklist.PublishedHeaderId));
                    checklist = storedChecklist;

                    _tracker.Track("LoadedChecklistFromLocalDatabase", new Dictionary<string, string>
                        {
                            {"PublishedHeaderId", checklist.PublishedHeaderId},
                            {"LiveHeaderId", checklist.LiveHeaderId},
                            {"ChecklistName", checklist.Name},
                            {"Username", _user.Username},
                            {"StoreId", _storeId.ToString()}
                        });

                    // We are done
                    if (checklist.QuestionareWorkFlow != null)
                        return checklist; // No need to unzip again
                }
            }

            // When the network may not be used, null is returned even if a stored copy without a
            // workflow was found.
            if (useNetwork)
                return await LoadLiveFromServer(checklist, showProgressCallback);

            return null;
        }

        public bool CanStartLive(Checklist checklist)
        {
            // Unlike LoadLiveAsync, this takes the first stored copy whether or not it is
            // completed. The result is true on every path; the lookup only decides whether a log
            // line is written.
            var storedChecklist = Checklist.GetByPublishedHeaderIdForUserAtStore(Guid.Parse(checklist.PublishedHeaderId),
                _user.Id, _storeId).FirstOrDefault();
            if (storedChecklist != null && storedChecklist.QuestionareWorkFlow != null)
            {
                Log.Information(string.Format("Found {0} in database", checklist.PublishedHeaderId));
                return true;
            }

            return true;
        }

        private async Task<Checklist> LoadLiveFromServer(Checklist checklist, Action<bool> showProgressCallback)
        {
            // The caller's progress indicator is shown here, and each return path below hides it
            // again.
            showProgressCallback.Invoke(true);

            Log.Information(string.Format("Getting {0} from server", checklist.PublishedHeaderId));

            _tracker.Track("LoadChecklistFromServer", new Dictionary<string, string>
            {
                {"PublishedHeaderId", checklist.PublishedHeaderId},
                {"ChecklistName", checklist.Name},
                {"Username", _user.Username},
                {"StoreId", _storeId.ToString()}
            });

            var client = ServiceLocator.Current.GetInstance<ICalsaRoApiClient>();
            LiveQuestionare lqr;

            try
            {
                // If the StartLive call throws, only the message is logged, the indicator is
                // hidden and null is returned.
                lqr = await client.StartLive(Guid.Parse(checklist.PublishedHeaderId), _user.Id, _storeId);
            }
            catch (Exception ex)
            {
                Log.Error("exception from GetLiveQuestionareForPublishedQuestionare2Task: " + ex.Message);
                showProgressCallback.Invoke(false);
                return null;
            }

            // A null result or an empty LiveId counts as a failed start and ends at the null
            // return at the bottom.
            if (lqr != null && lqr.LiveId != Guid.Empty)
            {
                IOfflineCache cache = ServiceLocator.Current.GetInstance<IOfflineCache>();
                // Category data is rebuilt from the checklist's flat fields for the cache. The
                // major category carries colours, while the sub-category does not.
                var majorCat = new CandidateCategory
                {
                    Name = checklist.MajorCategoryName,
                    Sequence = checklist.MajorCategorySequence,
                    Description = checklist.MajorCategoryDescription,
                    BackColor = checklist.MajorCategoryBackColor,
                    ForeColor = checklist.MajorCategoryForeColor
                };
                var cat = new CandidateCategory
                {
                    Name = checklist.CategoryName,
                    Sequence = checklist.CategorySequence,
                    Description = checklist.CategoryDescription
                };
                // Followups are not written to the offline cache.
                if(!lqr.IsFollowup)
                    cache.SaveLiveQuestionareFromServer(lqr, majorCat, cat, checklist.ModuleId, checklist.CategoryId, _user.GroupCode, checklist.CanCancel);

                // For followups (started from an alert email) this will never be true
                if (Checklist.GetByLiveHeaderId(lqr.LiveId) != null)
                {
                    // Already exists, this should not happen. Log it.
                    _tracker.HandledError(new InvalidOperationException("Checklist started live already exists in the local database"),
                        new Dictionary<string, string>
                        {
                            {"PublishedHeaderId", checklist.PublishedHeaderId},
                            {"LiveHeaderId", lqr.LiveId.ToString()},
                            {"ChecklistName", checklist.Name},
                            {"Username", _user.Username},
                            {"StoreId", _storeId.ToString()}
                        });
                }

                var zip = ServiceLocator.Current.GetInstance<IZipHelper>();

                // try if string is zipped
                string xml = zip.UnzipString(lqr.ChecklistData);

                // try if string is double-zipped
                if (!xml.StartsWith("<?xml", StringComparison.InvariantCulture))
                {
                    // The first unzip may still yield zipped text. If the result does not begin
                    // with the XML declaration, it is unzipped once more. No further levels are
                    // tried.
                    xml = zip.UnzipString(xml);
                }

                // LastChanged and Started are set before Insert so the stored row carries them.
                // The insert still runs when the duplicate live id check above fired, since that
                // check only reports it.
                checklist.UpdateFromLiveQuestionareResult(lqr, _user.GroupCode, xml);
                checklist.LastChanged = DateTime.UtcNow;
                checklist.Started = true;
                checklist.Insert();

                // A null workflow here means a followup. That checklist has already been inserted,
                // but the method falls through and returns null.
                if (checklist.QuestionareWorkFlow != null)
                {
                    // Is a pledge, not a followup
                    // Now - download the images for this questionare
                    try
                    {
                        // Photos are fetched one at a time, each with its own request by live,
                        // step and question id. Entries that come back with null data are skipped.
                        var photos = await client.GetPhotos(lqr.LiveId);
                        Log.Debug(
                            $"Got {photos.Count()} photos for live id {lqr.LiveId}");

                        foreach (Photo photo in photos)
                        {
                            var data = await client.GetLivePhotoData(photo.LiveId, photo.StepId, photo.QuestionId);
                            if (data != null)
                            {
                                _photoManager.SavePhoto(data, lqr.LiveId, photo.StepId, photo.QuestionId);
                            }
                        }

                        showProgressCallback.Invoke(false);
                        return checklist;
                    }
                    catch
                    {
                        // If any photo call fails, null is returned, even though the checklist was
                        // already inserted and some photos may have been saved.
                        Log.Error("exception from GetPhotosForLiveQuestionareTask");
                        showProgressCallback.Invoke(false);
                        return null;
                    }
                }
            }

            showProgressCallback.Invoke(false);
            return null;
        }
    }
}
