/*
 * Runs a stopwatch for a timed question. The display is refreshed every 200 ms while it runs, and
 * the time is written as the answer when it stops. Start and Stop toggle each other's enabled
 * state through RunningChanged, and an auto-start question starts on first appearance only if it
 * has no answer yet.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Cosmos.Questionare;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels
{
    /// <summary>
    /// A stopwatch question: it counts up from the question's initial time, and stopping it makes
    /// the time in seconds the answer.
    /// </summary>
    public class StopwatchQuestionViewModel : QuestionViewModel
    {
        readonly Stopwatch _stopwatch = new Stopwatch();
        string _displayTime;

        public StopwatchQuestionViewModel(StopwatchQuestionareQuestion q, StepViewModel stepVm) : base(q, stepVm)
        {
            // A value that does not parse gives 0, but it is shown only when the question reports
            // a proposed answer.
            double.TryParse(q.ProposedAnswer, NumberStyles.Float, CultureInfo.InvariantCulture, out var answered);
            ShowTime(q.HasProposedAnswer() ? answered : q.InitialTime);
        }

        protected StopwatchQuestionareQuestion Question => (StopwatchQuestionareQuestion)_question;

        public string DisplayTime
        {
            get => _displayTime;
            private set => SetProperty(ref _displayTime, value);
        }

        public bool StartEnabled => !_stopwatch.IsRunning;

        public bool StopEnabled => _stopwatch.IsRunning;

        Command _startCommand;
        public Command StartCommand => _startCommand ??= new Command(Start, () => StartEnabled);

        Command _stopCommand;
        public Command StopCommand => _stopCommand ??= new Command(Stop, () => StopEnabled);

        /// <summary>
        /// For example, an InitialTime of 30 and 12.34 s elapsed give 42.34, stored as "42.3" and
        /// shown as 00:00:42.
        /// </summary>
        double Seconds => Question.InitialTime + _stopwatch.Elapsed.TotalSeconds;

        public override void ViewAppearing()
        {
            base.ViewAppearing();
            if (Question.AutoStart && !_stopwatch.IsRunning && !Question.HasProposedAnswer())
                Start();
        }

        void Start()
        {
            // Restart clears the elapsed time, so each run counts again from InitialTime.
            _stopwatch.Restart();
            RunningChanged();
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                ShowTime(Seconds);
                // Returning false once the stopwatch is stopped ends the timer, so no tick
                // outlives a run.
                return _stopwatch.IsRunning;
            });
        }

        void Stop()
        {
            _stopwatch.Stop();
            // The answer uses one decimal and a dot in every culture, which is how the constructor
            // parses it back.
            Question.ProposedAnswer = Seconds.ToString("0.0", CultureInfo.InvariantCulture);
            ShowTime(Seconds);
            RunningChanged();
            RaisePropertyChanged(nameof(ProposedAnswer));
        }

        void ShowTime(double seconds) => DisplayTime = TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss");

        /// <summary>
        /// The bound flags and both commands' CanExecute must be refreshed together, or buttons
        /// stay in their old state.
        /// </summary>
        void RunningChanged()
        {
            RaisePropertyChanged(nameof(StartEnabled));
            RaisePropertyChanged(nameof(StopEnabled));
            StartCommand.ChangeCanExecute();
            StopCommand.ChangeCanExecute();
        }
    }
}
