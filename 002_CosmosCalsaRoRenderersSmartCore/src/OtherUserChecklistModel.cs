/*
 * Presents a checklist that another user has started as an IChecklistModel, copying the needed
 * fields from a ChecklistStartedByOtherUser once in the constructor and answering every other
 * member with a fixed value. It has no stored record behind it, cannot be deleted or cancelled,
 * and always reports itself as started and not for the current user. SubTitle turns the copied
 * start time and the starter's name into a translated relative label.
 */
using System;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Api.Models;
using User = Cosmos.CalsaRo.Api.Models.User;
using Cosmos.Questionare.Interfaces;
using Cosmos.CalsaRo.Core.IoC;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class OtherUserChecklistModel : IChecklistModel
    {
        string _name;
        /// <summary>
        /// The starter's full name, read only by SubTitle.
        /// </summary>
        private string _usersname;
        private DateTime _liveDateUtc;
        private Guid? _liveId;
        private string _majorCategoryName;
        private Guid? _moduleId;
        private byte _progress;

        #region IChecklistModel Members
        public OtherUserChecklistModel(ChecklistStartedByOtherUser otherChecklist)
        {
            _name = otherChecklist.ChecklistName;
            _usersname = otherChecklist.UserFullName;
            _liveDateUtc = otherChecklist.LiveDateUtc;
            _liveId = otherChecklist.LiveId;
            _progress = otherChecklist.Progress;
            _majorCategoryName = otherChecklist.MajorCategoryName; 
            // An empty major category id leaves ModuleId null rather than holding Guid.Empty.
            if(otherChecklist.MajorCategoryId != Guid.Empty)
                _moduleId = otherChecklist.MajorCategoryId;
        }
        

        public void CancelAndDelete(User user)
        {
            // do nothing, this checklist is never shown as cancellable 
        }

        public Checklist GetRawChecklist()
        {
            return null;// this has no underlying checklist
        }

        #endregion

        public String Name
        {
            get { return _name; }
        }

        public Guid PublishedHeaderId
        {
            get { return Guid.Empty; }
        }

        public Guid? LiveId
        {
            get { return _liveId; }
        }

        public bool CanDelete
        {
            get
            {
                return false;
            }
        }

        public bool IsForThisUser { get { return false; } }

        public bool Completed { get { return false; } }
        public bool Started { get { return true; } }
        public bool IsFinalised { get { return false; } }

        public FollowUpTypes FollowUpType
        {
            get
            {
                return FollowUpTypes.None;
            }
        }

        public bool IsFollowUp { get { return false; } }

        public bool IsAFollowUpForUIPurposes
        {
            get { return IsFollowUp; }
        }

        public bool IsFromLocalSource
        {
            get { return false; }
        }

        public bool IsCachedCandidate
        {
            get
            {
                return false;
            }
        }

        public String CategoryName
        {
            get
            {
                    return string.Empty; 
            }
        }

        public int CategorySequence
        {
            get
            {
                    return 0;
            }
        }

        public String MajorCategoryName
        {
            get
            {
                return _majorCategoryName ?? string.Empty;
            }
        }

        public int MajorCategorySequence
        {
            get { return 0; }
        }

        public String MajorCategoryForeColor
        {
            get { return null; }
        }

        public String MajorCategoryBackColor
        {
            get { return null; }
        }

        public Guid? ModuleId
        {
            get { return _moduleId; }
        }

        public Guid? CategoryId { get { return null; } }

        public DateTime LastChanged
        {
            get
            {
                // Returns the start time exactly as copied, still in UTC; only SubTitle converts
                // it to local time.
                return _liveDateUtc;
            }
        }

        public DateTime? ScheduleEnd
        {
            get { return  null; }
        }

        public byte Progress
        {
            get { return _progress; }
        }

        public int RecurRemain
        {
            get { return 0; }
        }

        /// <summary>
        /// Fixed values: no due label, expiry or disclosure arrow is shown for another user's run.
        /// </summary>
        public string DueLabel
        {
            get { return null; }
        }

        public bool ShowExpiry
        {
            get { return false; }
        }

        public bool ExpiryRepeats
        {
            get { return false; }
        }

        public bool ShowDisclosureArrow
        {
            get { return false; }
        }


        #region subtitle
        public string SubTitle()
        {
            string stringLabel = string.Empty;
            DateTime now = DateTime.Now;
            DateTime timeStarted = _liveDateUtc.ToLocalTime();
            var translator = ServiceLocator.Current.GetInstance<ITranslator>();

            // did this person start it today?
            if (timeStarted.Date == now.Date)
            {
                // Within the same calendar day the gap picks the wording: under two minutes is a
                // moment ago, under an hour gives whole minutes, otherwise the clock time as h:mm
                // tt in the current culture. For example, started 14:05 and read at 14:42 is 37
                // minutes, and Minutes yields 37 because the gap is under an hour. A start
                // slightly in the future gives a negative gap and so reads as a moment ago.
                TimeSpan howLongAgo = now - timeStarted;

                if (howLongAgo.TotalMinutes < 2)  // a moment ago
                    stringLabel = string.Format( translator.Translate("Started_Moment_Ago_By"), _usersname);
                else if (howLongAgo.TotalMinutes < 60) // this many minutes ago
                    stringLabel = string.Format(translator.Translate("Started_By_Minutes_Ago"), _usersname, howLongAgo.Minutes);
                else
                    stringLabel = string.Format(translator.Translate("Started_By_At"), _usersname, timeStarted.ToString("h:mm tt"));
            }
            else if (timeStarted.AddDays(1).Date == now.Date)
            {
                // started yesterday
                stringLabel = string.Format(translator.Translate("Started_By_Yesterday"), _usersname);
            }
            else
            {
                // undifferentiated earlier than that
                var ago = now - timeStarted;
                // Days are the elapsed time truncated to whole days, not calendar days: started at
                // 23:00 two calendar days back and read at 01:00 is 26 hours, so 1 is shown.
                // Unlike the other templates, Started_Days_Ago_By receives the count as {0} and
                // the name as {1}.
                stringLabel =  string.Format(translator.Translate("Started_Days_Ago_By"), (int)ago.TotalDays, _usersname);
            }
            return stringLabel;
        }
        #endregion
    }
}
