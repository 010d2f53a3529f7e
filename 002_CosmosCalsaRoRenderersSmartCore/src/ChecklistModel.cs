/*
 * Adapts a stored Checklist record to IChecklistModel, mostly by reading and writing straight
 * through to that record, so setters change the same object that GetRawChecklist hands back. A few
 * members derive values: the follow-up flags combine the record's flag and type, header ids stored
 * as strings are parsed into Guids, and SubTitle turns the last-change time into a translated
 * relative label. CancelAndDelete first cancels the live run through the API client from the
 * service locator, then deletes the record.
 */
using System;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Api.Models;
using User = Cosmos.CalsaRo.Api.Models.User;
using Cosmos.Questionare.Interfaces;
using System.Globalization;
using Cosmos.CalsaRo.Core.IoC;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class ChecklistModel : IChecklistModel
    {
        Checklist _checklist;
        /// <summary>
        /// Held only in this wrapper and not on the record, so it starts false for each new wrapper
        /// and is lost when the record is wrapped again.
        /// </summary>
        private bool _isOnlyInLocalSource;

        #region IChecklistModel Members

        public ChecklistModel(Checklist dbChecklist)
        {
            _checklist = dbChecklist;
        }

        public bool CanDelete
        {
            get
            {
                // Deletion needs a started, unfinalised run that has a live header and may be
                // cancelled; a non-null LiveHeaderId here also means CancelAndDelete will call the
                // API before deleting.
                return Started && !IsFinalised && _checklist.LiveHeaderId != null && _checklist.CanCancel;
            }
        }

        public String CategoryName
        {
            get
            {
                    return _checklist.CategoryName ?? string.Empty; 
            }
        }

        public int CategorySequence
        {
            get
            {
                    return _checklist.CategorySequence;
            }
        }

        public String MajorCategoryName
        {
            get
            {
                return _checklist.MajorCategoryName ?? string.Empty; 
            }
        }

        public int MajorCategorySequence
        {
            get
            {
                return _checklist.MajorCategorySequence;
            }
        }

        public String MajorCategoryForeColor
        {
            get
            {
                return _checklist.MajorCategoryForeColor; 
            }
        }

        public String MajorCategoryBackColor
        {
            get
            {
                return _checklist.MajorCategoryBackColor;
            }
        }

        public Guid? ModuleId
        {
            get
            {
                return _checklist.ModuleId;
            }
        }

        public Guid? CategoryId
        {
            get { return _checklist.CategoryId; }
        }

        public bool Completed
        {
            get
            {
                return _checklist.Completed;
            }
            set
            {
                _checklist.Completed = value;
            }
        }

        public bool IsFinalised
        {
            get
            {
                return _checklist.IsFinalised;
            }
            set
            {
                _checklist.IsFinalised = value;
            }
        }

        public bool IsFollowUp
        {
            get
            {
                // True when either the stored flag is set or the stored type is anything but None,
                // so a record can count as a follow-up through its type alone.
                return _checklist.IsFollowUp || _checklist.FollowUpType != (int) FollowUpTypes.None;

            }
        }

        public FollowUpTypes FollowUpType
        {
            get
            {
                return (FollowUpTypes) _checklist.FollowUpType;
            }
        }

        public bool IsAFollowUpForUIPurposes
        {
            get
            {
                // Narrower than IsFollowUp: a FollowUpItemOnly record reports IsFollowUp true but
                // false here.
                return FollowUpType != FollowUpTypes.None && FollowUpType != FollowUpTypes.FollowUpItemOnly;
            }
        }

        public bool IsFromLocalSource
        {
            get { return _isOnlyInLocalSource; }
            set
            {
                _isOnlyInLocalSource = value;
            }
        }

        public bool IsCachedCandidate
        {
            get
            {
                return _checklist.CachedCandidate;
            }
        }

        public bool IsForThisUser { get { return true; } }

        public string Name
        {
            get { return _checklist.Name; }
        }

        public Guid PublishedHeaderId
        {
            // The record keeps the id as a string; the Guid constructor throws if it is null or
            // not in a recognised GUID format, and the setter writes the standard hyphenated form
            // back.
            get { return new Guid(_checklist.PublishedHeaderId); }
            set { _checklist.PublishedHeaderId = value.ToString(); }
        }

        public bool Started
        {
            get { return _checklist.Started; }
            set { _checklist.Started = value; }
        }

        public Guid? LiveId
        {
            get
            {
                if (_checklist.LiveHeaderId == null)
                    return null;
                else
                    return Guid.Parse(_checklist.LiveHeaderId);
            }
        }

        public DateTime LastChanged
        {
            get { return _checklist.LastChanged; }
            set { _checklist.LastChanged = value; }
        }

        public DateTime? ScheduleEnd
        {
            // Stored as UTC and converted to local time on every read; an unset end stays null.
            get { return _checklist.ScheduleEndUtc != null ? (DateTime?)_checklist.ScheduleEndUtc.Value.ToLocalTime() : null; }
        }

        public byte Progress
        {
            get { return (byte) _checklist.Progress; }
        }

        public int RecurRemain
        {
            get { return _checklist.RecurRemain; }
        }

        public void CancelAndDelete(User user)
        {
            // The live run is cancelled first; if that call throws, Delete is never reached and
            // the local record remains. With no live header only the local record is removed.
            if (_checklist.LiveHeaderId != null)
            {
                ServiceLocator.Current.GetInstance<ICalsaRoApiClient>().CancelLive(Guid.Parse(_checklist.LiveHeaderId), user.UserGuid );
            }
            _checklist.Delete();
        }

        #endregion

        public Checklist GetRawChecklist()
        {
            return _checklist;
        }

        public string SubTitle()
        {
            return LastChangedLabel();
        }

        /// <summary>
        /// Works in local time by comparing calendar dates with today. For example, at 09:00 a
        /// change at 23:30 the previous day fails the same-day test, but its date plus one day
        /// equals today, so the yesterday text gets the short time; anything older, or dated after
        /// today, shows the full general date and time. The chosen text is then placed inside the
        /// Changed_Prefix template.
        /// </summary>
        private string LastChangedLabel()
        {
            string stringLabel;
            DateTime now = DateTime.Now;
            DateTime timeChanged = LastChanged.ToLocalTime();
            var translator = ServiceLocator.Current.GetInstance<ITranslator>();
            if (timeChanged.Date == now.Date)
            {  
                // same day changed
                stringLabel = string.Format( translator.Translate("Changed_Today"), timeChanged.ToString("t", CultureInfo.CurrentUICulture));
            }
            else if (timeChanged.AddDays(1).Date == now.Date)
            {
                // changed yesterday
                stringLabel = string.Format(translator.Translate("Changed_Yesterday"), timeChanged.ToString("t", CultureInfo.CurrentUICulture));
            }
            else
            {// changed earlier than that 
                stringLabel = timeChanged.ToString("G", CultureInfo.CurrentUICulture);
            }

            return string.Format(translator.Translate("Changed_Prefix"), stringLabel);
        }
    }
}
