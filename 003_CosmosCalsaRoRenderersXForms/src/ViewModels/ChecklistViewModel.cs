/*
 * Wraps one checklist model and the acting user for display. Most properties read straight through
 * to the model. The due label and past-due flag are worked out once in the constructor from the
 * schedule end time. The delete command is enabled by CanDelete and checks it again before
 * cancelling through the model. Setting PastDue also raises DueColour, so the red or black colour
 * follows it.
 */
using System;
using Cosmos.CalsaRo.Renderers.SmartCore;
using System.Windows.Input;
using Xamarin.Forms;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using MvvmCross.Logging;
using Acr.UserDialogs;
using MvvmCross.Navigation;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using System.Globalization;
using User = Cosmos.CalsaRo.Api.Models.User;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class ChecklistViewModel : ViewModelBase
    {
        public ICommand DeleteCommand { get; set; }

        IChecklistModel _model;

        User _user;

        bool _pastDue;

        string _dueLabel;

        public ChecklistViewModel(IChecklistModel model, User user)
        {
            _model = model;
            _user = user;
            // The can-execute delegate reads CanDelete from the model each time it is queried.
            DeleteCommand = new Command(CancelAndDelete, () => CanDelete);
            // The due text and expired flag use the clock at construction and are not recomputed
            // afterwards.
            DueLabel = CreateDueText(_model, out var expired);
            PastDue = expired;
        }

        public string Name => _model.Name;

        /// <summary>
        /// A subtitle shows only once the checklist has started or completed; a null model gives an
        /// empty string.
        /// </summary>
        public string SubTitle =>
            (_model?.Started == true || _model?.Completed == true)
                ? _model.SubTitle()
                : string.Empty;

        public bool PastDue
        {
            get => _pastDue;
            set
            {
                SetProperty(ref _pastDue, value);
                // DueColour has no setter and derives from PastDue, so its change has to be
                // announced here.
                RaisePropertyChanged(nameof(DueColour));
            }
        }

        public string DueLabel
        {
            get => _dueLabel;
            set => SetProperty(ref _dueLabel, value);
        }

        public Color DueColour => PastDue ? Color.FromHex("#ee2c2c") : Color.Black;

        /// <summary>
        /// A remaining count above 1, or exactly -1, counts as repeating; a count of 1 or 0 does
        /// not.
        /// </summary>
        public bool ExpiryRepeats => (_model?.RecurRemain > 1 || _model?.RecurRemain == -1);

        public bool ShowExpiry => DueLabel != string.Empty || ExpiryRepeats;

        /// <summary>
        /// Local checklists can be deleted even when the model itself does not allow deletion.
        /// </summary>
        public bool CanDelete => (_model.CanDelete || _model.IsFromLocalSource);

        public bool IsForThisUser => _model.IsForThisUser;

        public Guid? LiveId => _model.LiveId;

        public bool IsCachedCandidate => _model.IsCachedCandidate;

        public Checklist Checklist => _model.GetRawChecklist();

        public bool IsFromLocalSource => _model.IsFromLocalSource;

        public double ProgressFractionForDisplay
        {
            get
            {
                // Without a live id the fraction is 0. Otherwise the model's percentage is scaled
                // to 0–1 with a floor of 0.04. For example, progress 2 gives 0.02, which is raised
                // to 0.04, and progress 50 gives 0.5.
                var result = 0.0;
                if (LiveId != null)
                {
                    result = _model.Progress / 100d;
                    if (result < 0.04)
                    {
                        result = 0.04;
                    }
                }

                return result;
            }
        }

        public bool ShowDisclosureArrow => _model.IsForThisUser;

        void CancelAndDelete()
        {
            if (CanDelete)
            {
                _model.CancelAndDelete(_user);
            }
        }

        /// <summary>
        /// Returns an empty label with expired false when the model or its ScheduleEnd is null.
        /// Otherwise it returns a label chosen by how far the end lies from now.
        /// </summary>
        static string CreateDueText(IChecklistModel checklistModel, out bool expired)
        {
            expired = false;
            if (checklistModel != null)
            {
                if (checklistModel.ScheduleEnd != null)
                {
                    var now = DateTime.Now;
                    if (checklistModel?.ScheduleEnd > now)
                    {
                        var dueIn = (TimeSpan)(checklistModel.ScheduleEnd - now);
                        // If due in under 24 hours, the label shows the time of day. At 30 hours,
                        // it shows Due_Hours with 30. At 5.5 days, it shows Due_Days with 5,
                        // because the value is truncated. At 30 days or more, it shows day and
                        // short month.
                        if (dueIn.TotalHours < 24)
                        {
                            return checklistModel.ScheduleEnd?.ToString("t", CultureInfo.CurrentUICulture); // time
                        }
                        if (dueIn.TotalHours < 48)
                        {
                            return string.Format(AppResource.Due_Hours, (int)dueIn.TotalHours);
                        }
                        if (dueIn.TotalDays < 30)
                        {
                            return string.Format(AppResource.Due_Days, (int)dueIn.TotalDays);
                        }
                        return checklistModel.ScheduleEnd?.ToString("d MMM", CultureInfo.CurrentUICulture); // date
                    }

                    // is overdue ...
                    var overdueBy = now - checklistModel.ScheduleEnd.Value;
                    // An end time equal to now also falls through to this branch and counts as
                    // expired.
                    expired = true;
                    // Overdue by under a day, the label shows the time; if older, it shows the
                    // date.
                    if (overdueBy.TotalHours < 24)
                    {
                        return checklistModel.ScheduleEnd?.ToString("t", CultureInfo.CurrentUICulture); // time
                    }
                    return checklistModel.ScheduleEnd?.ToString("d MMM", CultureInfo.CurrentUICulture); // date
                }
            }
            return string.Empty;
        }
    }
}
