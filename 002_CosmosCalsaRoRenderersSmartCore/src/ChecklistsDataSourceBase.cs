using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using TemplateCategory = Cosmos.CalsaRo.Renderers.SmartCore.DB.TemplateCategory;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    /// <summary>
    /// Base for the online and offline checklist sources. Holds the store, user, group and store
    /// time zone that scope every query, and leaves the refresh and live validation to subclasses.
    /// </summary>
    public abstract class ChecklistsDataSourceBase : IChecklistsDataSource
    {
        protected ILogger Log { get; }
        protected int _storeId;
        protected int _userId;
        protected string _groupCode;
        protected TimeZoneInfo _storeTimeZone;

        public ChecklistsDataSourceBase(int storeId, int userId, TimeZoneInfo storeTimeZone, string groupCode)
        {
            this._storeId = storeId;
            this._userId = userId;
            this._groupCode = groupCode;
            this._storeTimeZone = storeTimeZone;
            this.Log = ServiceLocator.Current.GetInstance<ILogger>();
        }

        public static Checklist CreateChecklistFromCandidate(ChecklistCandidate candidate)
        {
            var checklist = new Checklist
            {
                Name = candidate.Name,
                PublishedHeaderId = candidate.PublishedId.ToString(),
                IsFollowUp = candidate.IsFollowUp,
                FollowUpType = candidate.FollowUpType,
                Started = candidate.LiveDateUtc.HasValue,
                CanCancel = candidate.CanCancel,
                IsFinalised = candidate.FinalisedDateUtc.HasValue,
                LiveHeaderId = candidate.LiveId == null ? null : candidate.LiveId.ToString(),
                ScheduleEndUtc = candidate.ScheduleEndDateUtc,
                Progress = candidate.Progress,
                RecurRemain = candidate.RecurRemain,
            };

            // A follow-up with no type would otherwise be treated as an ordinary checklist, so it
            // falls back to looping as a candidate.
            if (checklist.FollowUpType == FollowUpType.None && checklist.IsFollowUp)
            {
                checklist.FollowUpType = FollowUpType.AsCandidateLooping;
            }

            // Last change is the most advanced state known: finalised wins over live, live wins
            // over published.
            DateTime lastChanged = candidate.DatePublishedUtc;
            if (candidate.FinalisedDateUtc.HasValue)
                lastChanged = candidate.FinalisedDateUtc.Value;
            else if (candidate.LiveDateUtc.HasValue)
                lastChanged = candidate.LiveDateUtc.Value;
            // Local times are converted and any other kind is stamped as UTC without shifting, so
            // an Unspecified value is taken to already be UTC.
            if (lastChanged.Kind == DateTimeKind.Local)
                checklist.LastChanged = lastChanged.ToUniversalTime();
            else
                checklist.LastChanged = DateTime.SpecifyKind(lastChanged, DateTimeKind.Utc);
            

            // Only a Local end time is converted. Unspecified and Utc values are kept as they are.
            if (checklist.ScheduleEndUtc.HasValue)
            {
                if (checklist.ScheduleEndUtc.Value.Kind == DateTimeKind.Local)
                    checklist.ScheduleEndUtc = checklist.ScheduleEndUtc.Value.ToUniversalTime(); // make sure we're utc
            }

            if (candidate.Category != null)
            {
                checklist.CategoryName = candidate.Category.Name;
                checklist.CategoryDescription = candidate.Category.Description;
                checklist.CategorySequence = candidate.Category.Sequence;

                // Major category fields are only filled when the category has a parent. Otherwise
                // they keep their defaults.
                if (candidate.Category.Parent != null)
                {
                    var major = candidate.Category.Parent;
                    checklist.MajorCategoryName = major.Name;
                    checklist.MajorCategoryDescription = major.Description;
                    checklist.MajorCategorySequence = major.Sequence;
                    checklist.MajorCategoryForeColor = major.ForeColor;
                    checklist.MajorCategoryBackColor = major.BackColor;
                }
            }


            // This field is new, so might be empty (00000-..). Not having it MIGHT be a problem,
            // but as it comes from the query string this would make checklists w/o modules to
            // not show up.
            if (candidate.ModuleId != Guid.Empty)
                checklist.ModuleId = candidate.ModuleId;

            // An empty category id is skipped for the same reason as the module id, leaving the
            // field unset.
            if (candidate.CategoryId != Guid.Empty)
                checklist.CategoryId = candidate.CategoryId;

            return checklist;
        }

        public abstract Task<ChecklistsRefreshResult> RefreshDataAsync(bool getFromServer, CancellationToken cancellationToken);

        /// <summary>
        /// Upserts each module and its direct children by id within the group. Only one level of
        /// children is walked, so grandchildren are never stored. A null list throws.
        /// </summary>
        public static void SaveModulesAndCategories(IList<Api.Models.TemplateCategory> downloadedModules, string groupCode)
        {
            foreach (var tcat in downloadedModules)
            {
                var modCat = TemplateCategory.Get(tcat.Id, groupCode);
                if (modCat == null)
                {
                    modCat = new TemplateCategory
                    {
                        Id = tcat.Id,
                        Name = tcat.Name,
                        ForeColor = tcat.ForeColor,
                        BackColor = tcat.BackColor,
                        ParentId = tcat.ParentId,
                        Sequence = tcat.Sequence,
                        Texts = JsonConvert.SerializeObject(tcat.Texts),
                        GroupCode = groupCode,
                    };
                    modCat.Insert();
                }
                else
                {
                    // On update the module's ParentId is left as stored, unlike children, whose
                    // ParentId is refreshed.
                    modCat.ForeColor = tcat.ForeColor;
                    modCat.BackColor = tcat.BackColor;
                    modCat.Name = tcat.Name;
                    modCat.Texts = JsonConvert.SerializeObject(tcat.Texts);
                    modCat.Sequence = tcat.Sequence;
                    modCat.Update();
                }

                if (tcat.ChildCategories != null)
                {
                    foreach (var tsubcat in tcat.ChildCategories)
                    {
                        var subCat = TemplateCategory.Get(tsubcat.Id, groupCode);
                        if (subCat == null)
                        {
                            subCat = new TemplateCategory
                            {
                                Id = tsubcat.Id,
                                Name = tsubcat.Name,
                                ForeColor = tsubcat.ForeColor,
                                BackColor = tsubcat.BackColor,
                                ParentId = tsubcat.ParentId, // It is VERY important to map the parentId, for module filtering to work.
                                Sequence = tsubcat.Sequence,
                                Texts = JsonConvert.SerializeObject(tsubcat.Texts),
                                GroupCode = groupCode,
                            };
                            subCat.Insert();
                        }
                        else
                        {
                            subCat.ForeColor = tsubcat.ForeColor;
                            subCat.BackColor = tsubcat.BackColor;
                            subCat.Name = tsubcat.Name;
                            subCat.ParentId = tsubcat.ParentId;
                            subCat.Texts = JsonConvert.SerializeObject(tsubcat.Texts);
                            subCat.Sequence = tsubcat.Sequence;
                            subCat.Update();
                        }
                    }
                }
            }
        }

        public abstract Task<IChecklistModel> ValidateLiveCandidateAsync(DateTime liveTime, Guid publishedHeader);

        /// <summary>
        /// Builds one model per downloaded checklist that has no stored match by published header,
        /// plus one per stored checklist. A downloaded checklist with a stored match is represented
        /// only by the stored copy.
        /// </summary>
        protected IList<IChecklistModel> MergeLocalAndServerChecklists(List<Checklist> downloadedChecklists, IList<TemplateCategory> storedModules, bool sourceIsOffline, bool sourceIsCache)
        {
            // Filter local Database Checklists, those matching group, module and not linked checklists
            var storedChecklists = Checklist.All()
                .Where(c => c.StoreId == this._storeId && c.UserId == this._userId && c.ParentLiveHeaderId == null)
                .Where(c => c.GroupCode == null || c.GroupCode == _groupCode).ToList();

            // We patch all checklist coming from the DB that are assigned a module that doesn't exist
            // like in the case of a changed parent. In this case we use the first module we find
            foreach (var sc in storedChecklists)
            {
                // With no stored modules, checklists keep whatever module id they have.
                if (storedModules != null)
                {
                    if (sc.ModuleId != null && storedModules.FirstOrDefault(m => m.Id == sc.ModuleId) == null)
                    {
                        var patchedModule = storedModules.FirstOrDefault(sm => sm.Id == sc.ModuleId && sm.GroupCode == _groupCode);
                        if (patchedModule != null)
                        {
                            sc.ModuleId = patchedModule.Id;
                            Log.Debug($"Patched DB checklist module, published header {sc.PublishedHeaderId}, {sc.ModuleId}");
                        }
                        else if (storedModules.Any())
                        {
                            // We use the first module for this group
                            sc.ModuleId = storedModules.First().Id;
                            // This fallback depends on list order: the first stored module wins,
                            // whatever group it belongs to.
                            Log.Debug($"Patched DB checklist module to first one found, published header {sc.PublishedHeaderId}, {sc.ModuleId}");
                        }
                    }
                }
            }

            var checklistModels = new List<IChecklistModel>();
            // ToDictionary throws if two downloaded checklists share a live header id.
            var downloadedbyLiveId = downloadedChecklists.Where(c => c.LiveHeaderId != null).ToDictionary(c => c.LiveHeaderId);

            // For matched checklists (checklists that exist both in the source and the database) we need to
            // look at their existing state in the database and merge it with the new data from the source.
            // Primarily we need to keep the completed state in the database. It is never downloaded from the
            // server, it is permanently controlled by the local device.
            foreach (var dc in downloadedChecklists)
            {
                // add one not in database
                var sc = storedChecklists.Find(sc1 => sc1.PublishedHeaderId == dc.PublishedHeaderId);
                if (sc == null)
                {
                    Log.Information($"Adding published header {dc.PublishedHeaderId} as a candidate");
                    var checklistModel = new ChecklistModel(dc);
                    checklistModels.Add(checklistModel);
                }
                else
                {
                    // The downloaded copy takes the device's completed flag because the server
                    // never supplies it. That copy is not added to the result, though.
                    dc.Completed = sc.Completed;

                    Log.Information($"Published header {dc.PublishedHeaderId} has a stored version with live id {sc.LiveHeaderId}, completed = {sc.Completed}");

                    // We need to copy over certain properties from the candidate to the already existing live checklist
                    // 1) CategoryId for sorting to work especially in cases where the category has moved under a new module (moved under a new parent)
                    var changedData = false;
                    // Module and category ids are only filled in when the stored row lacks them.
                    // Existing values are never overwritten by the source.
                    if (!sc.ModuleId.HasValue)
                    {
                        if (dc.ModuleId.HasValue)
                        {
                            sc.ModuleId = dc.ModuleId;
                            changedData = true;
                        }
                    }

                    if (!sc.CategoryId.HasValue)
                    {
                        if (dc.CategoryId.HasValue)
                        {
                            sc.CategoryId = dc.CategoryId;
                            changedData = true;
                        }
                    }

                    // The row is written back only when something was filled, which avoids a
                    // database write per matched checklist.
                    if (changedData)
                        sc.Replace();
                }
            }

            // Add checklists in database
            foreach (var sc in storedChecklists)
            {
                var checklistModel = new ChecklistModel(sc);

                // ContainsKey throws on a null key, so a stored checklist with no live header id
                // is treated as not in the source list.
                if (sc.LiveHeaderId != null && downloadedbyLiveId.ContainsKey(sc.LiveHeaderId))
                {
                    // This live checklist is from the server
                    Log.Information(
                        $"DB checklist added (also in source list), published header {sc.PublishedHeaderId}, live {sc.LiveHeaderId}, progress {sc.Progress}");
                }
                else
                {
                    // Only a fresh online source can prove a live checklist is gone. Cached or
                    // offline lists may simply be incomplete, and completed ones are kept
                    // regardless.
                    if (!sc.Completed && !sourceIsCache && !sourceIsOffline)
                    {
                        // This live checklist has been removed from the source (it has been added on another device)
                        Log.Information(
                            $"DB checklist added (NOT in source list), published header {sc.PublishedHeaderId}, live {sc.LiveHeaderId}, progress {sc.Progress}");
                        checklistModel.IsFromLocalSource = true; // Gets deleted if in list of range fetched
                    }
                }

                checklistModels.Add(checklistModel);
            }

            return checklistModels;
        }
    }
}
