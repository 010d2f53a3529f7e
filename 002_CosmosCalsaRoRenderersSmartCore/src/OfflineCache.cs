/*
 * Keeps a local offline copy of logins, checklists and their included child checklists so the app
 * can work without the server. A login is stored with a password hash and its store list, and
 * TryLogin checks a later offline login against that stored row. FillOfflineCache drives the bulk
 * refresh: it tells the server what this user and store already hold, deletes archived checklists,
 * stamps the rest as validated, then downloads each cacheable checklist and its included
 * checklists through the Save methods. Every Save method is an upsert: it looks the row up by its
 * key fields, updates it if found and inserts it otherwise.
 */
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.Questionare;
using Cosmos.Questionare.PublishingRules;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using System.Security.Cryptography;
using System.Linq;
using ILogger = Cosmos.CalsaRo.Renderers.SmartCore.Interfaces.ILogger;
using User = Cosmos.CalsaRo.Api.Models.User;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class OfflineCache : IOfflineCache
    {
        /// <summary>
        /// Resolved once in the constructor from the service locator, so an ILogger must be
        /// registered before an OfflineCache is created.
        /// </summary>
        protected ILogger Log { get; }

        public OfflineCache()
        {
            Log = ServiceLocator.Current.GetInstance<ILogger>();
        }

        /// <summary>
        /// Upserts the local user row keyed by UserGuid. The password hash and the store list
        /// serialised as JSON let TryLogin rebuild the user and stores later without the server.
        /// </summary>
        public void SaveSuccessfulLogin(User userModel, AuthResponse authResponse, List<Store> stores, string password)
        {
            var user = new DB.User
            {
                UserId = userModel.Id,
                UserGuid = userModel.UserGuid.ToString(),
                Username = userModel.Username,
                ApiKey = "",
                Email = userModel.Email,
                DefaultStoreId = userModel.DefaultStoreId,
                GroupCode = userModel.GroupCode
            };
            user.Hash = CreatePasswordHash(userModel.Username, password);

            var storesjson = JsonConvert.SerializeObject(stores);

            user.Stores = storesjson;

            var existingUser = DB.User.Get(userModel.UserGuid);
            if (existingUser != null)
            {
                // Copying the existing row's Id makes Replace overwrite that row rather than add a
                // second row for the same user.
                user.Id = existingUser.Id;
                user.Replace();
            }
            else
            {
                user.Insert();
            }
        }

        /// <summary>
        /// Matches username, password hash and group code against the stored user row. On a match
        /// it rebuilds the API User and the store list from the cached JSON. On no match it returns
        /// null and leaves usersstores untouched.
        /// </summary>
        public User TryLogin(string username, string password, string groupcode, ref List<Store> usersstores)
        {
            var hash = CreatePasswordHash(username, password);
            var u = DB.User.Get(username, hash, groupcode);
            if (u != null)
            {
                // The caller's original list is emptied first, then the ref parameter is pointed
                // at a new list deserialised from the cached JSON, so the caller ends up holding
                // the new list.
                usersstores.Clear();
                usersstores = JsonConvert.DeserializeObject<List<Store>>(u.Stores);
                User user = new User
                {
                    Id = u.UserId,
                    Href = "",
                    Username = u.Username,
                    UserGuid = new Guid(u.UserGuid),
                    GroupCode = u.GroupCode,
                    Email = u.Email,
                    StoreIds = usersstores.Select(x => x.Id).ToList(),
                    DefaultStoreId = u.DefaultStoreId
                };
                
                return user;
            }
            return null;
        }

        /// <summary>
        /// Fills in missing ModuleId and CategoryId values on cached candidates of a group from
        /// freshly loaded candidates with the same PublishedId. Values already set locally are
        /// never overwritten. For example, a cached row with ModuleId set and CategoryId null,
        /// matched by a candidate with a category, only gains the CategoryId. Any exception ends
        /// the pass silently, and rows updated before it stay updated.
        /// </summary>
        public void ApplyModuleIdsToOfflineCandidates(List<ChecklistCandidate> candidates, string groupCode)
        {
            try
            {
                var cachedOfflineCandidates = DB.OfflineCandidate.GetAllForGroup(groupCode)
                    .Where(oc => !oc.ModuleId.HasValue || !oc.CategoryId.HasValue);
                // Only candidates that carry a module or a category are considered, since the
                // others have nothing to copy.
                foreach (var candidate in candidates.Where(c => c.ModuleId != Guid.Empty || c.CategoryId.HasValue))
                {
                    var offlineCandidate = cachedOfflineCandidates.FirstOrDefault(c => c.PublishedId == candidate.PublishedId);
                    if (offlineCandidate != null)
                    {
                        if (!offlineCandidate.ModuleId.HasValue)
                        {
                            offlineCandidate.ModuleId = candidate.ModuleId;
                        }
                        if (!offlineCandidate.CategoryId.HasValue)
                        {
                            offlineCandidate.CategoryId = candidate.CategoryId;
                        }
                        offlineCandidate.Update();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Upserts an offline candidate from a live checklist, keyed by PublishedId, UserId,
        /// StoreId and group code. The checklist data is decoded with the zip helper to read its
        /// language and publishing policy. The update path leaves Name, DatePublishedUtc and
        /// CanCancel as they were first stored.
        /// </summary>
        public void SaveLiveQuestionareFromServer(LiveQuestionare liveChecklist, CandidateCategory majorCategory, CandidateCategory category,
            Guid? moduleId, Guid? categoryId, string groupCode, bool canCancel)
        {
            var zhelper = ServiceLocator.Current.GetInstance<IZipHelper>();
            var cacheItem = DB.OfflineCandidate.Get(liveChecklist.PublishedId,liveChecklist.UserId,liveChecklist.StoreId, groupCode);
            if (cacheItem != null)
            {
                cacheItem.CachedDate = DateTime.UtcNow;
                // Sets ValidatedDate to exactly the same instant as CachedDate, so a freshly saved
                // item counts as validated at the moment it was cached.
                cacheItem.ValidatedDate = cacheItem.CachedDate;
                cacheItem.CategoryName = category.Name;
                cacheItem.CategorySequence = category.Sequence;
                cacheItem.CategoryDescription = category.Description;
                cacheItem.MajorCategoryName = majorCategory.Name;
                cacheItem.MajorCategorySequence = majorCategory.Sequence;
                cacheItem.MajorCategoryDescription = majorCategory.Description;
                cacheItem.MajorCategoryForeColor = majorCategory.ForeColor;
                cacheItem.MajorCategoryBackColor = majorCategory.BackColor;
                cacheItem.ModuleId = moduleId;
                cacheItem.CategoryId = categoryId;
                cacheItem.ChecklistData = liveChecklist.ChecklistData;
                // Language and policy are taken from the decoded workflow, not from the live
                // header, so they always match the checklist data being stored.
                var workflow = zhelper.WorkFlowFromString(liveChecklist.ChecklistData);
                cacheItem.Language = workflow.Questionare.SelectedLanguage;
                cacheItem.PublishingPolicy = SerialisePublishingPolicy(workflow);
                
                cacheItem.Update();
            }
            else
            {
                var qwf = zhelper.WorkFlowFromString(liveChecklist.ChecklistData);
                var language = qwf.Questionare.SelectedLanguage;
                var cidate = new OfflineCandidate
                {
                    PublishedId = liveChecklist.PublishedId,
                    Name = liveChecklist.Name,
                    Description = "",
                    DatePublishedUtc = liveChecklist.LiveDateUtc,
                    UserId = liveChecklist.UserId,
                    StoreId = liveChecklist.StoreId,
                    GroupCode = groupCode,
                    ChecklistData = liveChecklist.ChecklistData,
                    Language = language,
                    CategoryName = category.Name,
                    CategorySequence = category.Sequence,
                    CategoryDescription = category.Description,
                    MajorCategoryName = majorCategory.Name,
                    MajorCategorySequence = majorCategory.Sequence,
                    MajorCategoryDescription = majorCategory.Description,
                    MajorCategoryForeColor = majorCategory.ForeColor,
                    MajorCategoryBackColor = majorCategory.BackColor,
                    ModuleId = moduleId,
                    CategoryId = categoryId,
                    CachedDate = DateTime.UtcNow,
                    ValidatedDate = DateTime.UtcNow,
                    CanCancel = canCancel,
                    PublishingPolicy = SerialisePublishingPolicy(qwf)
                };
                cidate.Insert();
            }
        }

        /// <summary>
        /// Returns the workflow's publishing policy as an XML string, or null when the
        /// questionnaire's policy is not a PublishingPolicy instance. Callers store that null as
        /// is.
        /// </summary>
        private static string SerialisePublishingPolicy(QuestionareWorkFlow qwfForCache)
        {
            var policy = qwfForCache.Questionare.PublishingPolicy as PublishingPolicy;
            if (policy != null)
            {
                var serializer = new XmlSerializer(typeof(PublishingPolicy));
                var sb = new StringBuilder();
                var writer = XmlWriter.Create(sb);

                serializer.Serialize(writer, policy);
                return sb.ToString();
            }
            return null;
        }

        /// <summary>
        /// Caches an included child checklist for one parent, step, question and included item.
        /// Before storing, the include rule is detached from its live parent: the parent's id in
        /// the colon-separated hierarchy is swapped for the empty Guid, and ParentLiveQuestionareId
        /// is cleared. The rewritten workflow is then encoded back and upserted.
        /// </summary>
        public void SaveChildLiveQuestionareFromServer(LiveQuestionare childLiveHeader, Guid parentPublishedId,
            string groupCode, Guid stepId, Guid questionId, Guid includedChecklistItemId)
        {
            var zhelper = ServiceLocator.Current.GetInstance<IZipHelper>();
            var qwf = zhelper.WorkFlowFromString(childLiveHeader.ChecklistData);
            var incQ = IncludedQuestionare.FindIncludedQuestionareRule(qwf.Questionare);
            // RemoveEmptyEntries drops empty segments, so "A::B" becomes two items and is rejoined
            // as "A:B". Guid.Parse throws if any remaining segment is not a Guid.
            var oldhierarchy = incQ.HierachyId
                .Split(new[] {':'}, StringSplitOptions.RemoveEmptyEntries);

            var hierarchyArray = new List<string>();
            foreach (var itemstr in oldhierarchy)
            {
                // For example, with hierarchy "A:P:C" and parent P, the result is "A:" plus the
                // empty Guid's string plus ":C". Segments that do not match the parent are kept
                // unchanged.
                if (Guid.Parse(itemstr) == incQ.ParentLiveQuestionareId)
                {
                    hierarchyArray.Add(new Guid().ToString());
                }
                else
                {
                    hierarchyArray.Add(itemstr);
                }
            }
            incQ.HierachyId = string.Join(":", hierarchyArray);
            incQ.ParentLiveQuestionareId = Guid.Empty;
            
            var cacheItem = DB.OfflineChild.Get(parentPublishedId,
                stepId, questionId, includedChecklistItemId,
                childLiveHeader.UserId, childLiveHeader.StoreId, groupCode);
            if (cacheItem != null)
            {
                cacheItem.CachedDate = DateTime.UtcNow;
                cacheItem.ChecklistData = zhelper.WorkFlowToString(qwf);
                cacheItem.Update();
            }
            else
            {
                var newItem = new OfflineChild
                {
                    Name = childLiveHeader.Name,
                    ParentPublishedId = parentPublishedId,
                    StepId = stepId,
                    QuestionId = questionId,
                    IncludedItemId = includedChecklistItemId,
                    UserId = childLiveHeader.UserId,
                    StoreId = childLiveHeader.StoreId,
                    GroupCode = groupCode,
                    ChecklistData = zhelper.WorkFlowToString(qwf),
                    CachedDate = DateTime.UtcNow
                };
                newItem.Insert();
            }
        }

        /// <summary>
        /// Precache variant of the child save. Instead of remapping the hierarchy, it replaces it
        /// with a single empty-Guid segment, and it marks the row Precached and records the
        /// payload's language.
        /// </summary>
        public void SaveChildLiveQuestionareFromServer(CacheableIncludedChecklist cacheableIncluded, Guid parentPublishedId,
            string groupCode)
        {
            var zhelper = ServiceLocator.Current.GetInstance<IZipHelper>();
            var qwf = zhelper.WorkFlowFromString(cacheableIncluded.ChecklistData);
            var incQ = IncludedQuestionare.FindIncludedQuestionareRule(qwf.Questionare);

            List<string> hierarchyArray = new List<string>();
            hierarchyArray.Add(new Guid().ToString());
            incQ.HierachyId = string.Join(":", hierarchyArray);
            incQ.ParentLiveQuestionareId = Guid.Empty;

            var cacheItem = DB.OfflineChild.Get(parentPublishedId,
                cacheableIncluded.StepId, cacheableIncluded.QuestionId, cacheableIncluded.IncludedItemId, 
                cacheableIncluded.UserId, cacheableIncluded.StoreId, groupCode);
            if (cacheItem != null)
            {
                cacheItem.CachedDate = DateTime.UtcNow;
                cacheItem.Precached = true;
                cacheItem.ChecklistData = zhelper.WorkFlowToString(qwf);
                cacheItem.Language = cacheableIncluded.Language;
                cacheItem.Update();
            }
            else
            {
                var newItem = new OfflineChild
                {
                    Name = cacheableIncluded.Name,
                    ParentPublishedId = parentPublishedId,
                    StepId = cacheableIncluded.StepId,
                    QuestionId = cacheableIncluded.QuestionId,
                    IncludedItemId = cacheableIncluded.IncludedItemId,
                    UserId = cacheableIncluded.UserId,
                    StoreId = cacheableIncluded.StoreId,
                    GroupCode = groupCode,
                    ChecklistData = zhelper.WorkFlowToString(qwf),
                    Language = cacheableIncluded.Language,
                    CachedDate = DateTime.UtcNow,
                    Precached = true
                };
                newItem.Insert();
                
            }
        }
        /// <summary>
        /// Refreshes this user's offline cache for one store. It first asks the server which
        /// checklists are cacheable, passing what is already cached. It then deletes archived
        /// checklists, re-stamps the surviving ones as validated, saves modules and categories, and
        /// downloads each candidate with its included checklists. Finally it records the time of
        /// the precache in CacheStatus.
        /// </summary>
        public async Task FillOfflineCache(int userId, int storeId, string groupCode, ICalsaRoApiClient apiClient, CancellationToken cancelToken, 
            Action<int, int> progressCallback, Func<Exception, bool> errorCallback)
        {
            CacheableCandidatesResponse cacheableResponse = null;
            var cachedForGroup = OfflineCandidate.GetAllForGroup(groupCode);
            // Covers cached rows for the store from every user in the group. It is used only for
            // the fallback request and for re-validation.
            var storedPubIds = cachedForGroup.Where(c => c.StoreId == storeId).Select(c => c.PublishedId).ToList();
            try
            {
                // Only this user's rows are reported as currently cached. CachedDate is marked as
                // UTC so the server compares it as a UTC time.
                var currentlyCached = cachedForGroup
                    .Where(c => c.StoreId == storeId)
                    .Where(c => c.UserId == userId)
                    .Select(x => new CachedPublishedChecklist() { PublishedHeaderId = x.PublishedId, DateCached = DateTime.SpecifyKind(x.CachedDate, DateTimeKind.Utc) })
                    .ToList();

                var requestVMPost = new CacheableCandidatesRequest
                {
                    CurrentlyCached = currentlyCached
                };
                cacheableResponse = await apiClient.GetCacheableCandidatesAsync(userId, storeId, requestVMPost);
            }
            catch (Exception)
            {
                //Error getting cacheable items from server. Fall back to a request by published ids.
                try
                {
                    // Fallback request by published ids only. If this also fails, the method
                    // returns without touching the cache or CacheStatus.
                    cacheableResponse = await apiClient.GetCacheableCandidatesAsync(userId, storeId, storedPubIds);
                }
                catch (Exception)
                {
                    return;
                }
            }
            
            // Cancellation is checked after the server request and again before each candidate. It
            // surfaces as a TaskCanceledException rather than a silent return.
            if (cancelToken.IsCancellationRequested) throw new TaskCanceledException();

            if (cacheableResponse != null)
            { 
                if (cacheableResponse.ArchivedPublishedIds.Any())
                {
                    foreach (var archiveId in cacheableResponse.ArchivedPublishedIds)
                    {
                        // Only the first row in the group with the archived published id is
                        // deleted, whatever its store or user.
                        var checklistToArchive = cachedForGroup.FirstOrDefault(c => c.PublishedId == archiveId);
                        checklistToArchive?.Delete();
                    }
                }
                var pubIdsForStore = new List<int>();
                // Collects the local row Ids, not the published ids, of every row in the group
                // that shares a surviving published id, so UpdateValidatedDate stamps all of them.
                foreach (var pid in storedPubIds)
                {
                    if (cacheableResponse.ArchivedPublishedIds.Contains(pid) == false)
                    {
                        pubIdsForStore.AddRange(cachedForGroup.Where(c => c.PublishedId == pid).Select(c => c.Id).ToList());
                    }
                }
                OfflineCandidate.UpdateValidatedDate(pubIdsForStore, DateTime.UtcNow);

                if (cacheableResponse.Modules.Any())
                {
                    ChecklistsDataSourceBase.SaveModulesAndCategories(cacheableResponse.Modules, groupCode);
                }
                if(cacheableResponse.CacheableCandidates.Any())
                {
                    var totalCandidates = cacheableResponse.CacheableCandidates.Count;
                    // The counter is 1-based. With 3 candidates, progressCallback receives (1,3),
                    // (2,3) and (3,3).
                    int cacheIndex = 1;
                    foreach (var cand in cacheableResponse.CacheableCandidates)
                    {
                        if (cancelToken.IsCancellationRequested) throw new TaskCanceledException();
                        progressCallback(cacheIndex, totalCandidates);
                        Log.Debug($"Requesting cache {cacheIndex}/{totalCandidates}, {cand.PublishedId}, {cand.Name}, store {storeId}");
                        try
                        {
                            var cacheableChecklist = await apiClient.GetCacheableChecklist(cand.PublishedId, userId, storeId);
                            if (cacheableChecklist != null)
                            {
                                // Calls the CacheableChecklist overload below, which also stores
                                // the candidate's module, category and sequence.
                                SaveLiveQuestionareFromServer(cacheableChecklist, cand.ModuleId, cand.CategoryId, cand.Sequence, groupCode);
                                foreach (var cachedIncluded in cacheableChecklist.IncludedChecklists)
                                {
                                    SaveChildLiveQuestionareFromServer(cachedIncluded, cand.PublishedId, groupCode);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The caller decides whether a failed download stops the loop.
                            // Returning false breaks out, but CacheStatus is still updated below.
                            if(errorCallback(ex) == false)
                            {
                                break;
                            }
                        }
                        cacheIndex++;
                    }
                }
                // The precache time is recorded whenever a server response was received, even if
                // some candidates failed or the loop was stopped early.
                var cacheStatus = CacheStatus.Get(userId, storeId, groupCode);
                if (null == cacheStatus)
                {
                    cacheStatus = new CacheStatus
                    {
                        GroupCode = groupCode,
                        StoreId = storeId,
                        UserId = userId,
                        LastPrecacheDateUtc = DateTime.UtcNow
                    };
                    cacheStatus.Insert();
                }
                else
                {
                    cacheStatus.LastPrecacheDateUtc = DateTime.UtcNow;
                    cacheStatus.Update();
                }
            }
        }

        /// <summary>
        /// Upserts an offline candidate from a precache download, marking it Precached. Language
        /// comes from the payload, while the policy is read from the decoded checklist data. The
        /// update path leaves the category and major category fields untouched.
        /// </summary>
        public void SaveLiveQuestionareFromServer(CacheableChecklist cacheableChecklist,
            Guid? moduleId, Guid? categoryId, int candidateSequence, string groupCode)
        {
            var zhelper = ServiceLocator.Current.GetInstance<IZipHelper>();
            var candidate = DB.OfflineCandidate.Get(cacheableChecklist.PublishedId, cacheableChecklist.UserId, 
                cacheableChecklist.StoreId, groupCode);
            if (candidate != null)
            {
                candidate.CachedDate = DateTime.UtcNow;
                candidate.Precached = true;
                candidate.ModuleId = moduleId;
                candidate.CategoryId = categoryId;
                candidate.Sequence = candidateSequence;
                candidate.ChecklistData = cacheableChecklist.ChecklistData;
                candidate.Language = cacheableChecklist.Language;
                candidate.PublishingPolicy = SerialisePublishingPolicy(zhelper.WorkFlowFromString(cacheableChecklist.ChecklistData));
                
                candidate.Update();
            }
            else
            {
                var newCandidate = new OfflineCandidate
                {
                    PublishedId = cacheableChecklist.PublishedId,
                    Name = cacheableChecklist.Name,
                    Description = "",
                    DatePublishedUtc = cacheableChecklist.DatePublishedUtc,
                    UserId = cacheableChecklist.UserId,
                    StoreId = cacheableChecklist.StoreId,
                    GroupCode = groupCode,
                    ChecklistData = cacheableChecklist.ChecklistData,
                    Language = cacheableChecklist.Language,
                    CategoryName = cacheableChecklist.Name,
                    CategorySequence = 0,
                    ModuleId = moduleId,
                    CategoryId = categoryId,
                    Sequence = candidateSequence,
                    CanCancel = cacheableChecklist.CanCancel,
                    CachedDate = DateTime.UtcNow,
                    Precached = true,
                    PublishingPolicy = SerialisePublishingPolicy(zhelper.WorkFlowFromString(cacheableChecklist.ChecklistData))
                };
                
                newCandidate.Insert();
            }
        }

        /// <summary>
        /// Produces a Base64 SHA-256 digest of UTF-8 text made from a fixed prefix, the password
        /// and the username. The result is a 44-character string. The same inputs always give the
        /// same string, which lets TryLogin find the row saved by SaveLoginSuccessful; username
        /// case therefore matters.
        /// </summary>
        private static string CreatePasswordHash(string username, string password)
        {
            // always good to add some salt to hash function ;)
            var sha = SHA256.Create();
            var text = "feedface" + password + username;
            var textBytes = new UTF8Encoding().GetBytes(text);
            return System.Convert.ToBase64String(sha.ComputeHash(textBytes));
        }
    }
}
