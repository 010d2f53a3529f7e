/*
 * Drives a questionnaire screen that takes a TPM oil-quality reading, either captured live from a
 * probe or typed by hand. Probe manager events are marshalled to the UI thread with
 * Device.BeginInvokeOnMainThread, where they update the reading, stability, error and connection
 * state. Those setters raise change notices for derived properties such as CanCapture and
 * ProbeValueColour. Event subscriptions are added in ViewAppearing and removed in ViewDisappearing
 * or BeforeWorkFlowNextTriggered. A capture copies the live reading into ChosenValue and writes it
 * to the question's ProposedAnswer with source "tpmprobe". A later manual edit keeps that source
 * only if the typed number equals the captured one.
 */
using Acr.UserDialogs;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.Questionare;
using Cosmos.Questionare.Validators;
using MvvmCross;
using MvvmCross.Commands;
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels
{
    public class OilQualityQuestionViewModel : QuestionViewModel
    {
        /// <summary>
        /// Text shown in place of a number when the probe gives no TPM value; ErrorReading is shown
        /// when the probe reports errors.
        /// </summary>
        private static readonly string BlankReading = "---";
        private static readonly string ErrorReading = "Err";

        /// <summary>
        /// Colours picked by ProbeValueColour for the error, unstable, above-maximum and pass
        /// states.
        /// </summary>
        private static readonly Color UnstableColour = Color.FromHex("#bbb");
        private static readonly Color ErrorColour = Color.FromHex("#FFCC00");
        private static readonly Color TooHighColour = Color.FromHex("#A2700E");
        private static readonly Color PassColour = Color.FromHex("#ffd101");

        /// <summary>
        /// While true, incoming probe readings and disconnect resets are ignored, so the displayed
        /// value stays frozen. Once a capture exists, it also makes CanCapture false.
        /// </summary>
        bool _readingLocked;
        string _currentReading;
        string _chosenValue;

        /// <summary>
        /// Stops handlers from being added twice when ViewAppearing runs again before any
        /// deregistration.
        /// </summary>
        bool _subscribedToProbeEvents = false;

        IOilQualityProbeManager _probeManager;

        /// <summary>
        /// TPM stored at the last capture; ManualValueCompleted compares typed values against it to
        /// decide whether the answer still counts as probe-sourced.
        /// </summary>
        decimal? _lastCaptureTpm;

        private decimal? _currentTpm;
        bool _connected;
        bool _probeError;
        bool _probeValueStable;
        bool _nexting;
        private BatteryLevel _probeBatteryLevel;
        public string _statusMessage;
        /// <summary>
        /// Pass threshold taken from the question's DecimalValidator; null when there is none, and
        /// ProbeValueColour then falls back to black.
        /// </summary>
        private decimal? _maxPassTpm;

        /// <summary>
        /// The as-cast yields null if the base question is of another type.
        /// </summary>
        protected OilQualityQuestionareQuestion Question => _question as OilQualityQuestionareQuestion;

        public OilQualityQuestionViewModel(OilQualityQuestionareQuestion q, StepViewModel stepVm, IOilQualityProbeManager oilQualityProbeManager) : base(q, stepVm) {

            _probeManager = oilQualityProbeManager;

            // Shows "searching" only when a manager was injected and reports ready; a missing
            // manager counts as Bluetooth unavailable.
            this.StatusMessage = (_probeManager?.IsReady ?? false) ? Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Probe_Searching : Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Probe_Bluetooth_Unavailable;

            // Only the first DecimalValidator found supplies MaxPassTpm; other validator kinds are
            // ignored here.
            var hasMaxBasedValidator = q.PassFailValidators.Values.Any(v => (v is DecimalValidator));

            if (hasMaxBasedValidator)
            {
                var maxValidator = (DecimalValidator)q.PassFailValidators.Values.FirstOrDefault(v => (v is DecimalValidator));
                if (maxValidator != null)
                {
                    this.MaxPassTpm = maxValidator.MaxValue;
                }
            }

            // Goes through the property setters, so the initial blank and unlocked state also
            // raises its change notices.
            this.Reset();
        }


        public bool ReadingLocked
        {
            get => _readingLocked;
            set
            {
                SetProperty(ref _readingLocked, value);
            }
        }

        public string CurrentReading
        {
            get => _currentReading;
            set
            {
                // Refreshes the bound Command's CanExecute on the UI thread, because this setter
                // can be reached from event-driven code.
                if (SetProperty(ref _currentReading, value))
                {
                    OnPropertyChanged(nameof(CanCapture));
                    Device.BeginInvokeOnMainThread(() => { CaptureCommand.ChangeCanExecute(); });
                }
            }
        }

        public decimal? CurrentTpm
        {
            get => _currentTpm;
            set
            {
                // Each dependent property is re-announced so that bindings on pass/fail state,
                // colour and capture availability re-read the new value.
                if (SetProperty(ref _currentTpm, value))
                {
                    OnPropertyChanged("BelowMinPass");
                    OnPropertyChanged(nameof(AboveMaxPass));
                    OnPropertyChanged(nameof(ProbeValueColour));
                    OnPropertyChanged(nameof(CanCapture));
                }
            }
        }

        public bool IsConnected { get => _connected; set => SetProperty(ref _connected, value); }
        public bool ProbeHasError { get => _probeError; set { if (SetProperty(ref _probeError, value)) { OnPropertyChanged(nameof(CanCapture)); OnPropertyChanged(nameof(ProbeValueColour)); } } }
        /// <summary>
        /// A change in stability can flip CanCapture, so the capture button is re-queried as well
        /// as notified.
        /// </summary>
        public bool IsProbeValueStable { get => _probeValueStable; set { if (SetProperty(ref _probeValueStable, value)) { OnPropertyChanged(nameof(CanCapture)); OnPropertyChanged(nameof(ProbeValueColour)); Device.BeginInvokeOnMainThread(() => { CaptureCommand.ChangeCanExecute(); }); } } }
        public bool Nexting
        {
            get => _nexting;
            set
            {
                // Nexting goes true while moving to the next step, which blocks further captures.
                if (SetProperty(ref _nexting, value))
                {
                    OnPropertyChanged(nameof(CanCapture));
                }
            }
        }


        /// <summary>
        /// Checks run in priority order: error first, then instability, then the comparison against
        /// the maximum. For example, a stable 26.0 against a maximum of 24 gives TooHighColour, and
        /// a stable 20.0 gives PassColour.
        /// </summary>
        public Color ProbeValueColour
        {
            get
            {
                if (ProbeHasError)
                {
                    return ErrorColour;
                }
                if (!this.IsProbeValueStable)
                {
                    return UnstableColour;
                }
                if (MaxPassTpm.HasValue)
                {
                    if (this.AboveMaxPass)
                    {
                        return TooHighColour;
                    }
                    else
                    {
                        return PassColour;
                    }
                }
                return Color.FromHex("#000");
            }
        }

        /// <summary>
        /// Lifted decimal comparison is false when either side is null, so a missing reading or a
        /// missing maximum never counts as too high. For example, 24.5 against a maximum of 24
        /// gives true.
        /// </summary>
        public bool AboveMaxPass => this.CurrentTpm > this.MaxPassTpm && CurrentTpm != null && MaxPassTpm != null;

        public BatteryLevel ProbeBatteryLevel
        {
            get => _probeBatteryLevel;
            set
            {
                SetProperty(ref _probeBatteryLevel, value);
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                SetProperty(ref _statusMessage, value);
            }
        }

        /// <summary>
        /// A capture needs a numeric, stable value while not moving on. Once the reading is locked
        /// after a capture, further captures are refused.
        /// </summary>
        public bool CanCapture
        {
            get
            {
                if (!CurrentTpm.HasValue || !IsProbeValueStable || Nexting)
                {
                    return false;
                }
                if (this.ReadingLocked && _lastCaptureTpm.HasValue)
                {
                    return false;
                }

                return true;
            }
        }

        public string ChosenValue
        {
            get => _chosenValue;
            set
            {
                // Input that cannot be parsed is rejected by keeping the previous value. With a
                // comma-decimal culture, "12.5" is stored as "12,5".
                Log.Debug($"q {_question.Id} ChosenValue {value}");
                var newVal = value;
                var oldVal = _chosenValue;
                var parsed = ParseTextToDecimal(newVal, out string resultStr);
                if (parsed.HasValue)
                {
                    newVal = resultStr;
                }
                else
                {
                    newVal = oldVal;
                }
                SetProperty(ref _chosenValue, newVal);
            }
        }

        public decimal? MaxPassTpm
        {
            get => _maxPassTpm;
            set
            {
                SetProperty(ref _maxPassTpm, value);
            }
        }

        /// <summary>
        /// IsConnected is cleared first; RegisterForProbeManagerEvents then reads the real state
        /// from the manager.
        /// </summary>
        public override void ViewAppearing()
        {
            base.ViewAppearing();

            IsConnected = false;
            Nexting = false;

            RegisterForProbeManagerEvents();
        }

        public override void ViewDisappearing()
        {
            base.ViewDisappearing();
            DeregisterForProbeManagerEvents();
        }



        /// <summary>
        /// Nexting is set before the base call and the unsubscription, so CanCapture is already
        /// false while the step changes.
        /// </summary>
        public override void BeforeWorkFlowNextTriggered()
        {
            Nexting = true;
            base.BeforeWorkFlowNextTriggered();
            DeregisterForProbeManagerEvents();
        }

        Command _captureCommand;
        /// <summary>
        /// Created lazily on first access; its CanExecute simply defers to CanCapture.
        /// </summary>
        public Command CaptureCommand => _captureCommand ?? (_captureCommand = new Command(() => { ExecuteScreenTapCaptureCommand(); }, () => { return this.CanCapture; }));
        Command _probeInfoCommand;
        public Command ProbeInfoCommand => _probeInfoCommand ?? (_probeInfoCommand = new Command(() => { ExecuteProbeInfoCommand(); }));

        private void ExecuteScreenTapCaptureCommand()
        {
            this.ExecuteCaptureCommand(false);
        }

        private void ExecuteCaptureCommand(bool fromProbe)
        {
            // The check is repeated here because state can change between the button's CanExecute
            // query and execution.
            if (!this.CanCapture)
            {
                return;
            }

            Log.Debug($"ExecuteCaptureCommand");

            // CanCapture guarantees CurrentTpm has a value, so CurrentReading holds formatted
            // digits rather than a placeholder when it is parsed into ChosenValue.
            this.ChosenValue = this.CurrentReading;
            _lastCaptureTpm = this.CurrentTpm;
            SetProposedAnswer(_lastCaptureTpm, "tpmprobe");

            // With auto-next, Nexting blocks repeat taps. The HUD shows the value for 800 ms, and
            // its timeout callback then runs the step's next command on the UI thread.
            if (Question.AutoNextOnCapture)
            {
                this.Nexting = true;
                var hud = MvvmCross.Mvx.IoCProvider.Resolve<IHud>();
                var readingStr = $"Captured {this.CurrentReading}";
                const int numMilliseconds = 800;
                hud.ShowWithTimeout(readingStr, TimeSpan.FromMilliseconds(numMilliseconds), () => {
                    Device.BeginInvokeOnMainThread(() => {
                        this.StepViewModel.NextStepCommand.Execute();
                    });
                });
            }
        }

        private void ExecuteProbeInfoCommand()
        {
            // A dialog appears only when the manager returns info for a connected device;
            // otherwise the tap does nothing.
            var dev = _probeManager?.GetConnectedDeviceInfo();
            if (dev != null)
            {
                var dlg = MvvmCross.Mvx.IoCProvider.Resolve<IUserDialogs>();
                var text = $"Device: {dev.DeviceName}\nSerial: {dev.SerialNumber}\nID: {dev.DeviceId}\nBattery: {dev.BatteryLevel}%";
                dlg.Alert(text, "Probe Information", Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Dlg_OK);
            }
        }


        /// <summary>
        /// Writes the answer onto the underlying free-text question. A value is formatted with one
        /// decimal place in the invariant culture, so 23.46 becomes "23.5". Null clears the answer
        /// but still records the source.
        /// </summary>
        private void SetProposedAnswer(decimal? tpm, string source)
        {
            Log.Debug($"set proposed answer, tpm {tpm}, source: {source}");
            if (tpm.HasValue)
            {
                var castQ = (FreeTextQuestionareQuestion)_question;
                castQ.ProposedAnswer = tpm.Value.ToString("0.0", CultureInfo.InvariantCulture);
                castQ.AnswerSource = source;
            }
            else
            {
                var castQ = (FreeTextQuestionareQuestion)_question;
                castQ.ProposedAnswer = string.Empty;
                castQ.AnswerSource = source;
            }
            // The base ProposedAnswer property reads from the question, so it is re-announced
            // after the write.
            OnPropertyChanged(nameof(ProposedAnswer));
        }

        /// <summary>
        /// Clears the answer but keeps the current source, so ManualValueCompleted can still see
        /// "tpmprobe" and compare against the capture.
        /// </summary>
        public void ManualValueStarted()
        {
            this.SetProposedAnswer(null, Question.AnswerSource);
        }

        public void ManualValueEntered(string val)
        {
        }

        /// <summary>
        /// Example: after capturing 23.5, typing "23.5" or "23.50" keeps source "tpmprobe", because
        /// decimal equality ignores trailing zeros. Typing "24" or unparseable text switches the
        /// source to "manual" with 24.0 or an empty answer.
        /// </summary>
        public void ManualValueCompleted(string val)
        {
            var tpm = this.ParseTextToDecimal(val, out string resultStr);
            if (Question.AnswerSource == "tpmprobe" && _lastCaptureTpm.HasValue)
            {
                if (!tpm.HasValue || tpm.Value != this._lastCaptureTpm.Value)
                {
                    // break the link
                    SetProposedAnswer(tpm, "manual");
                }
                else
                {
                    SetProposedAnswer(_lastCaptureTpm.Value, Question.AnswerSource);
                }
            }
            else
            {
                // break the link
                SetProposedAnswer(tpm, "manual");
            }
        }
        /// <summary>
        /// Returns the display to a blank, unlocked, unstable, error-free state; it is used by the
        /// constructor.
        /// </summary>
        private void Reset()
        {
            this.CurrentReading = BlankReading;
            this.CurrentTpm = null;
            this.ReadingLocked = false;
            this.IsProbeValueStable = false;
            this.ProbeHasError = false;
        }
        /// <summary>
        /// IsConnected is refreshed on every call, even when handlers are already attached.
        /// </summary>
        private void RegisterForProbeManagerEvents()

        {
            Log.Debug($"RegisterForProbeManagerEvents");

            if (_probeManager != null)
            {
                this.IsConnected = _probeManager.IsConnected();

                if (!_subscribedToProbeEvents)
                {
                    _probeManager.OnOilQualityReadingObtained += ProbeManager_OnOilReadingObtained;
                    _probeManager.OnTemperatureReadingObtained += ProbeManager_OnTemperatureReadingObtained;
                    _probeManager.OnProbeConnected += ProbeManager_OnProbeConnected;
                    _probeManager.OnProbeDisconnected += ProbeManager_OnProbeDisconnected;
                    _probeManager.OnProbeLost += ProbeManager_OnProbeLost;
                    _probeManager.OnStatusChange += ProbeManager_OnOilStatusChange;
                    _subscribedToProbeEvents = true;
                }
            }
        }

        private void DeregisterForProbeManagerEvents()
        {
            Log.Debug($"DeregisterForProbeManagerEvents");
            // Without a manager there are no subscriptions, and the flag is left as it is.
            if (_probeManager != null)
            {
                _probeManager.OnOilQualityReadingObtained -= ProbeManager_OnOilReadingObtained;
                _probeManager.OnTemperatureReadingObtained -= ProbeManager_OnTemperatureReadingObtained;

                _probeManager.OnProbeConnected -= ProbeManager_OnProbeConnected;
                _probeManager.OnProbeDisconnected -= ProbeManager_OnProbeDisconnected;
                _probeManager.OnProbeLost -= ProbeManager_OnProbeLost;
                _probeManager.OnStatusChange -= ProbeManager_OnOilStatusChange;
                this._subscribedToProbeEvents = false;
            }
        }

        private void ProcessOilReadingObtained(OilQualityProbeReadingEventArgs args)
        {
            // A locked reading ignores all further probe data.
            if (this.ReadingLocked)
            {
                return;
            }
            else
            {
                var data = args.ReadingData;

                if (data == null)
                {
                    throw new Exception("ReadingData should be valid");
                }

                var tempStr = BlankReading;
                // CurrentTpm is cleared first, so an error or a reading without TPM leaves no
                // stale number enabling a capture.
                this.CurrentTpm = null;

                if (data.HasErrors)
                {
                    tempStr = ErrorReading;
                    this.ProbeHasError = true;
                }
                else
                {
                    this.ProbeHasError = false;
                    if (data.OilTpm.HasValue)
                    {
                        var tpmDec = (decimal)data.OilTpm.Value;
                        // Stability is assigned before CurrentTpm, so the notices raised by
                        // CurrentTpm's setter see the new stability. Stability is only updated
                        // when a TPM value is present.
                        this.IsProbeValueStable = data.ProbeSaysItIsStable;
                        this.CurrentTpm = tpmDec;
                        // Uses the current culture, matching the comma handling in
                        // ParseTextToDecimal when ChosenValue is later set from this text.
                        tempStr = tpmDec.ToString("0.0");
                    }
                }
                this.CurrentReading = tempStr;
            }
        }

        private void ProcessTemperatureReadingObtained(TemperatureProbeReadingEventArgs args)
        {
            if (this.ReadingLocked)
            {
                return;
            }
            else
            {
                var data = args.ReadingData;

                if (data == null)
                {
                    throw new Exception("ReadingData should be valid");
                }
            }
        }

        private void ProbeManager_OnOilReadingObtained(OilQualityProbeReadingEventArgs args)
        {
            Log.Debug($"Oil OnReadingObtained q {_question.Id}");

            // Probe events can arrive off the UI thread; processing is queued to the main thread
            // because it changes bound properties.
            Device.BeginInvokeOnMainThread(() => { ProcessOilReadingObtained(args); });
        }

        private void ProbeManager_OnTemperatureReadingObtained(TemperatureProbeReadingEventArgs args)
        {
            Log.Debug($"Temperature OnReadingObtained q {_question.Id}");

            Device.BeginInvokeOnMainThread(() => { ProcessTemperatureReadingObtained(args); });
        }

        private void ProbeManager_OnOilStatusChange(ProbeManagerStatusEventArgs args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Log.Debug($"OnStatusChanged : {args.AdapterStatus}, {args.OperationStatus}");

                // An empty operation status means the message is derived from the Bluetooth
                // adapter state alone. Powered-off, unsupported and unauthorised adapters count as
                // unavailable. Operation statuses other than "connecting" or "searching" leave the
                // message unchanged.
                if (string.IsNullOrEmpty(args.OperationStatus))
                {
                    if ((args.AdapterStatus == BluetoothAdapterStatus.PoweredOff) || (args.AdapterStatus == BluetoothAdapterStatus.Unsupported) || (args.AdapterStatus == BluetoothAdapterStatus.Unauthorized))
                    {
                        this.StatusMessage = Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Probe_Bluetooth_Unavailable;
                    }
                    else
                    {
                        this.StatusMessage = Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Probe_Searching;
                    }
                }
                else if (args.OperationStatus == "connecting")
                {
                    this.StatusMessage = Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Probe_Connecting;
                }
                else if (args.OperationStatus == "searching")
                {
                    this.StatusMessage = Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Probe_Searching;
                }
            });
        }

        private void ProbeManager_OnProbeConnected(ProbeConnectedEventArgs e)
        {
            // Marks the probe connected and queues a re-query of the capture button.
            this.IsConnected = true;
            Device.BeginInvokeOnMainThread(() => { CaptureCommand.ChangeCanExecute(); });
        }

        private void ProbeManager_OnProbeDisconnected(ProbeDisconnectedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Shows "searching" again only if the manager is ready; otherwise the previous
                // message stays.
                this.IsConnected = false;
                if (_probeManager?.IsReady ?? false)
                {
                    this.StatusMessage = Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Probe_Searching;
                }

                // An unlocked display is blanked so a value from the lost connection cannot be
                // captured. A locked value stays visible.
                if (!this.ReadingLocked)
                {
                    this.CurrentReading = BlankReading;
                    this.CurrentTpm = null;
                    this.IsProbeValueStable = false;
                    CaptureCommand.ChangeCanExecute();
                }
            });
        }

        private void ProbeManager_OnProbeLost(ProbeDisconnectedEventArgs e)
        {
            // A lost probe is handled the same way as an orderly disconnect.
            Device.BeginInvokeOnMainThread(() =>
            {
                this.IsConnected = false;
                if (_probeManager?.IsReady ?? false)
                {
                    this.StatusMessage = Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Probe_Searching;
                }
                if (!this.ReadingLocked)
                {
                    this.CurrentReading = BlankReading;
                    this.CurrentTpm = null;
                    this.IsProbeValueStable = false;
                    CaptureCommand.ChangeCanExecute();
                }
            });
        }

        /// <summary>
        /// Takes the separator from the localisation service's culture; when it is a comma, dots
        /// are turned into commas before parsing. Any failure, including null text, returns null
        /// and hands back the original text unchanged.
        /// </summary>
        private decimal? ParseTextToDecimal(string text, out string cleanedText)
        {
            var cultureInfo = MvvmCross.Mvx.IoCProvider.Resolve<ILocalise>().GetCurrentCultureInfo();
            var resultStr = text;
            try
            {
                if (cultureInfo.NumberFormat.NumberDecimalSeparator == ",")
                {
                    resultStr = resultStr.Replace(".", ",");
                }
                cleanedText = resultStr;
                return decimal.Parse(resultStr);
            }
            catch
            {
                cleanedText = text;
                return null;
            }
        }
    }
}
