/*
 * Holds the display data for one panel that summarises a group of checklists. The panel is built
 * either from a candidate category, which may be null or unnamed and then becomes the catch-all
 * panel, or from a template category, whose title is localised by language. Each constructor
 * resolves the title, sequence and colours, falling back to defaults, then counts the given
 * checklists by state. The counts and title raise change notifications, and the visibility flags
 * are derived from the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Xamarin.Forms;
using TemplateCategory = Cosmos.CalsaRo.Renderers.SmartCore.DB.TemplateCategory;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class ChecklistsMajorPanelViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when the panel was built from a template category.
        /// </summary>
        private CandidateCategory _majorCategory;
        private Guid? _moduleId;
        /// <summary>
        /// Set only by the candidate-category constructor, when the category has no name.
        /// </summary>
        private bool _isCatchall = false;

        private int _sequence;

        private Color _mainColour;
        private Color _backColour;
        private Color _numberColour;

        public ChecklistsMajorPanelViewModel(CandidateCategory majorCategory, IList<IChecklistModel> checklists)
        {
            // A null category is swapped for an unnamed one so it falls into the catch-all case
            // below.
            if (majorCategory == null)
            {
                majorCategory = new CandidateCategory()
                {
                    Name = string.Empty
                };
            }

            // A null Name is not equal to string.Empty, so such a category is not treated as
            // catch-all.
            if (majorCategory.Name == string.Empty)
            {
                this._isCatchall = true;
                // This changes the caller's category object, not a copy, so its Name stays
                // localised afterwards.
                majorCategory.Name = Resources.AppResource.Location_Checklists;
            }

            this._majorCategory = majorCategory;
            this.Title = _majorCategory.Name;
            this._sequence = majorCategory.Sequence;

            this._mainColour = _majorCategory.ForeColor != null
                ? Color.FromHex(_majorCategory.ForeColor)
                : DefaultMainColor;
            this._backColour = _majorCategory.BackColor != null
                ? Color.FromHex(_majorCategory.BackColor)
                : DefaultBackColor;
            // The number colour takes the same ForeColor as the main colour and differs only in
            // its default.
            this._numberColour = _majorCategory.ForeColor != null
                ? Color.FromHex(_majorCategory.ForeColor)
                : DefaultNumberColor;

            // With no checklists, every count stays 0 and both visibility flags stay false.
            if (checklists == null)
            {
                return;
            }

            // The state counts are written to their fields, not their setters, so no change notice
            // is raised for them here. For example, a started, uncompleted, unfinalised checklist
            // that is not a follow-up counts as in progress. A completed one for this user counts
            // as finished-not-sent.
            ChecklistsCount = checklists.Count;
            _inProgressCount = checklists.Count(c => c.Started && !c.IsFinalised && !c.Completed &&
                                                     !c.IsAFollowUpForUIPurposes);
            // Follow-ups are excluded from the in-progress count and counted here only when they
            // belong to this user.
            _followupAllTypesCount =
                checklists.Count(c => c.IsForThisUser && !c.IsFinalised && !c.Completed && c.IsAFollowUpForUIPurposes);
            _finishedNotSentCount = checklists.Count(c => c.IsForThisUser && c.Completed);
        }

        /// <summary>
        /// moduleCategory is dereferenced without a null check, so it must not be null.
        /// </summary>
        public ChecklistsMajorPanelViewModel(TemplateCategory moduleCategory, IList<IChecklistModel> checklists, string lang)
        {
            Title = moduleCategory.DisplayName(lang);
            _sequence = moduleCategory.Sequence;
            this._moduleId = moduleCategory.Id;

            // Unlike the other constructor, an empty colour string also falls back to the default.
            this._mainColour = !string.IsNullOrEmpty(moduleCategory.ForeColor)
                ? Color.FromHex(moduleCategory.ForeColor)
                : DefaultMainColor;
            this._backColour = !string.IsNullOrEmpty(moduleCategory.BackColor)
                ? Color.FromHex(moduleCategory.BackColor)
                : DefaultBackColor;
            this._numberColour = !string.IsNullOrEmpty(moduleCategory.ForeColor)
                ? Color.FromHex(moduleCategory.ForeColor)
                : DefaultNumberColor;

            if (checklists == null)
            {
                return;
            }

            ChecklistsCount = checklists.Count;
            _inProgressCount = checklists.Count(c => c.Started && !c.IsFinalised && !c.Completed &&
                                                     !c.IsAFollowUpForUIPurposes);
            _followupAllTypesCount =
                checklists.Count(c => c.IsForThisUser && !c.IsFinalised && !c.Completed && c.IsAFollowUpForUIPurposes);
            _finishedNotSentCount = checklists.Count(c => c.IsForThisUser && c.Completed);
        }

        public Guid? ModuleId => this._moduleId;

        public int Sequence => _sequence;

        public CandidateCategory MajorCategory => _majorCategory;

        public Color MainColour => _mainColour;
        public Color BackColour => _backColour;
        public Color NumberColour => _numberColour;

        public bool IsCatchall => _isCatchall;

        /// <summary>
        /// These statics are initialised before any constructor runs, so the constructors can use
        /// them even though they are declared further down.
        /// </summary>
        private static readonly Color DefaultMainColor = Color.FromHex("#2196f3");
        private static readonly Color DefaultBackColor = Color.White;
        private static readonly Color DefaultNumberColor = Color.FromHex("#888");

        private string _title;

        public string Title
        {
            get { return _title; }
            set
            {
                // The setter raises a notice only when the value actually changes.
                if (value != this._title)
                {
                    _title = value;
                    RaisePropertyChanged(() => Title);
                }
            }
        }


        private int _checklistsCount;
        private int _inProgressCount;
        private int _followupAllTypesCount;
        private int _finishedNotSentCount;

        public int ChecklistsCount
        {
            get { return _checklistsCount; }
            set
            {
                if (value != this._checklistsCount)
                {
                    _checklistsCount = value;
                    RaisePropertyChanged(() => ChecklistsCount);
                }
            }
        }

        public int InProgressCount
        {
            get { return _inProgressCount; }
            set
            {
                if (value != this._inProgressCount)
                {
                    _inProgressCount = value;
                    RaisePropertyChanged(() => InProgressCount);
                }
            }
        }

        public int FollowupAllTypesCount
        {
            get { return _followupAllTypesCount; }
            set
            {
                if (value != this._followupAllTypesCount)
                {
                    _followupAllTypesCount = value;
                    RaisePropertyChanged(() => FollowupAllTypesCount);
                    // The visibility flag is derived from this count, so it is notified together
                    // with the count.
                    RaisePropertyChanged(() => FollowupAllTypesVisible);
                }
            }
        }

        public int FinishedNotSentCount
        {
            get { return _finishedNotSentCount; }
            set
            {
                if (value != this._finishedNotSentCount)
                {
                    _finishedNotSentCount = value;
                    RaisePropertyChanged(() => FinishedNotSentCount);
                    RaisePropertyChanged(() => FinishedNotSentVisible);
                }
            }
        }


        /// <summary>
        /// These flags have no setters and change only through the count setters, which raise their
        /// notices.
        /// </summary>
        public bool FollowupAllTypesVisible => FollowupAllTypesCount > 0;
        public bool FinishedNotSentVisible => FinishedNotSentCount > 0;
    }
}
