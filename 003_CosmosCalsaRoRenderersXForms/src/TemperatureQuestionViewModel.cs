/*
 * Turns temperature probe events into an on-screen reading, a colour against the question's pass
 * range, and a proposed answer stored on the question in Celsius. Handlers are subscribed to the
 * probe manager when the view appears and removed when it disappears or the workflow moves on.
 * Each event is posted to the main thread, where ProcessReadingObtained updates CurrentTemp, the
 * stability and error flags and the displayed text. A capture, from a screen tap through
 * CaptureCommand or from the probe's own button, is gated by CanCapture and copies the reading
 * into ChosenValue and the proposed answer; a stable reading inside the question's stable bounds
 * locks the display and allows one capture. Temperatures are held in Celsius, and Fahrenheit
 * values are computed only for display and comparison, rounded to whole degrees.
 */
using Acr.UserDialogs;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.Questionare;
using Cosmos.Questionare.Validators;
using MvvmCross;
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// The temperature probe question display types
    /// </summary>
    public enum TemperatureDisplayScale { C, F };

    /// <summary>
    /// Displayed state lives in properties whose setters re-announce the computed properties that
    /// depend on them, so bindings on CanCapture, ProbeValueColour and the pass checks refresh
    /// together.
    /// </summary>
    public class TemperatureQuestionViewModel : QuestionViewModel
    {
        /// <summary>
        /// Shown in CurrentReading when there is no temperature; it does not parse as a number, so
        /// ChosenValue keeps its old value if handed this text.
        /// </summary>
        private static readonly string BlankReading = "---";
        /// <summary>
        /// Shown instead of a number when the probe reports errors.
        /// </summary>
        private static readonly string ErrorReading = "Err";
        /// <summary>
        /// These five colours are picked by ProbeValueColour in a fixed order of precedence.
        /// </summary>
        private static readonly Color ColdColour = Color.FromHex("#a0ccff");
        private static readonly Color HotColour = Color.FromHex("#E9290F");
        private static readonly Color UnstableColour = Color.FromHex("#bbb");
        private static readonly Color ErrorColour = Color.FromHex("#FFCC00");
        private static readonly Color PassColour = Color.FromHex("#47de2d");

        /// <summary>
        /// Once set, ProcessReadingObtained ignores new readings and disconnects keep the shown
        /// value; within this class only Reset clears it.
        /// </summary>
        private bool _readingLocked = false;
        private string _currentReading;
        private string _chosenValue;
        private bool _subscribedToProbeEvents = false;
        /// <summary>
        /// Celsius value of the last capture; ManualValueCompleted compares a confirmed manual
        /// entry with it to decide whether the answer source stays "probe".
        /// </summary>
        private decimal? _lastCaptureC;
        /// <summary>
        /// Records whether a capture happened while the reading was locked; together with
        /// ReadingLocked it limits a locked reading to one capture.
        /// </summary>
        private bool _lockedReadingCaptured;
        private ITemperatureProbeManager _probeManager;
        private IAppSettings _appSettings;
        private decimal? _currentTemp;
        /// <summary>
        /// Holds "probe" or "ir", set by SetCurrentTempSourceType and passed to SetProposedAnswer
        /// as the answer source on capture.
        /// </summary>
        private string _currentTempSensorSourceType;
        private bool _connected;
        private bool _probeError;
        private bool _probeValueStable;
        private bool _nexting;
        private TemperatureDisplayScale _displayScale;
        private BatteryLevel _probeBatteryLevel;
        public string _statusMessage;
        private decimal? _minPassTemp;
        private decimal? _maxPassTemp;
        /// <summary>
        /// Set from the probe's battery value and cleared on disconnect or loss.
        /// </summary>
        private int? _batteryPercent;

        /// <summary>
        /// Creates a new TemperatureQuestionViewModel
        /// </summary>
        /// <param name="q"></param>
        /// <param name="stepVm"></param>
        /// <param name="probeManager"></param>
        public TemperatureQuestionViewModel(TemperatureProbeQuestionareQuestion q, StepViewModel stepVm, ITemperatureProbeManager probeManager) : base(q, stepVm)
        {
            // May be null; every use below is guarded by ?. or a null check.
            _probeManager = probeManager;
            _appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();

            // With no manager this passes null, which shows the full battery level.
            SetBatteryFromProbeValue(_probeManager?.BatteryLevel);

            // Celsius is the default; only the exact setting value "temperature_scale_fahrenheit"
            // switches to Fahrenheit.
            DisplayScale = TemperatureDisplayScale.C;

            if (_appSettings.TemperatureScale == "temperature_scale_fahrenheit")
            {
                DisplayScale = TemperatureDisplayScale.F;
            }

            // ?? binds tighter than ?:, so this reads (IsReady ?? false) ? searching :
            // unavailable; a null manager gives the unavailable message.
            StatusMessage = _probeManager?.IsReady ?? false ? AppResource.Probe_Searching : AppResource.Probe_Bluetooth_Unavailable;

            // The first DecimalValidator among the pass/fail validators supplies the pass range,
            // treated as Celsius since BelowMinPass and AboveMaxPass compare it directly with
            // CurrentTemp or convert it with CtoF. With none, both bounds stay null and
            // ProbeValueColour never shows pass, cold or hot.
            if (q.PassFailValidators.Values.Any())
            {
                var decVal = (DecimalValidator)q.PassFailValidators.Values.FirstOrDefault(v => v is DecimalValidator);
                if (decVal != null)
                {
                    MinPassTemp = decVal.MinValue;
                    MaxPassTemp = decVal.MaxValue;
                }
            }

            // Starts from a blank, unlocked, unstable reading, so CanCapture is false until a
            // probe reading arrives.
            Reset();
        }


        /// <summary>
        /// Returns the question as a types temperature probe question
        /// </summary>
        protected TemperatureProbeQuestionareQuestion Question => _question as TemperatureProbeQuestionareQuestion;

        /// <summary>
        /// Disallows further capture of values if true
        /// </summary>
        public bool ReadingLocked
        {
            get => _readingLocked;
            set => SetProperty(ref _readingLocked, value);
        }

        /// <summary>
        /// The current reading from the probe
        /// </summary>
        public string CurrentReading
        {
            get => _currentReading;
            set
            {
                // Only a real change notifies; CaptureCommand's ChangeCanExecute is posted to the
                // main thread so the bound control re-queries CanCapture there.
                if (SetProperty(ref _currentReading, value))
                {
                    OnPropertyChanged(nameof(CanCapture));

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        CaptureCommand.ChangeCanExecute();
                    });
                }
            }
        }

        /// <summary>
        /// The current temp
        /// </summary>
        public decimal? CurrentTemp
        {
            get => _currentTemp;
            set
            {
                // BelowMinPass, AboveMaxPass, ProbeValueColour and CanCapture are all computed
                // from CurrentTemp, so each is re-announced when it changes.
                if (SetProperty(ref _currentTemp, value))
                {
                    OnPropertyChanged(nameof(BelowMinPass));
                    OnPropertyChanged(nameof(AboveMaxPass));
                    OnPropertyChanged(nameof(ProbeValueColour));
                    OnPropertyChanged(nameof(CanCapture));
                }
            }
        }

        /// <summary>
        /// True if communicating with the probe
        /// </summary>
        public bool IsConnected
        {
            get => _connected;
            set => SetProperty(ref _connected, value);
        }

        /// <summary>
        /// True if probe has error
        /// </summary>
        public bool ProbeHasError
        {
            get => _probeError;
            set
            {
                if (SetProperty(ref _probeError, value))
                {
                    OnPropertyChanged(nameof(CanCapture));
                    OnPropertyChanged(nameof(ProbeValueColour));
                }
            }
        }

        /// <summary>
        /// True if probe value is in the stable range
        /// </summary>
        public bool IsProbeValueStable
        {
            get => _probeValueStable;
            set
            {
                // Stability gates CanCapture, so the command is re-queried as well as the colour
                // being refreshed.
                if (SetProperty(ref _probeValueStable, value))
                {
                    OnPropertyChanged(nameof(CanCapture));
                    OnPropertyChanged(nameof(ProbeValueColour));
                    Device.BeginInvokeOnMainThread(() => CaptureCommand.ChangeCanExecute());
                }
            }
        }

        /// <summary>
        /// True if user processing next to step - prevents more captures
        /// </summary>
        public bool Nexting
        {
            get => _nexting;
            set
            {
                // Nexting blocks capture while the step is moving on; it is set on auto-next and
                // before the workflow's next step, and cleared in ViewAppearing.
                if (SetProperty(ref _nexting, value))
                {
                    OnPropertyChanged(nameof(CanCapture));
                }
            }
        }

        /// <summary>
        /// The temperature display scale
        /// </summary>
        public TemperatureDisplayScale DisplayScale
        {
            get => _displayScale;
            set => SetProperty(ref _displayScale, value);
        }

        /// <summary>
        /// The colour of the probe value
        /// </summary>
        public Color ProbeValueColour
        {
            get
            {
                // The first matching test wins: an error beats instability, which beats the pass
                // range. Example: with a range of 0 to 5 and no error, a stable 7.2 fails the
                // first three tests and gives HotColour, while a stable 3.0 gives PassColour. A
                // null CurrentTemp makes both pass checks false.
                if (ProbeHasError)
                {
                    return ErrorColour;
                }
                else if (!IsProbeValueStable)
                {
                    return UnstableColour;
                }
                else if (MinPassTemp.HasValue && BelowMinPass)
                {
                    return ColdColour;
                }
                else if (MaxPassTemp.HasValue && AboveMaxPass)
                {
                    return HotColour;
                }
                else if (MinPassTemp.HasValue || MaxPassTemp.HasValue)
                {
                    return PassColour;
                }
                else
                {
                    return Color.FromHex("#000");
                }
            }
        }

        /// <summary>
        /// The battery level of the probe
        /// </summary>
        public BatteryLevel ProbeBatteryLevel
        {
            get => _probeBatteryLevel;
            set => SetProperty(ref _probeBatteryLevel, value);
        }

        /// <summary>
        /// Status message when no probe connected
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// True if capture will do something
        /// </summary>
        public bool CanCapture
        {
            get
            {
                // A capture needs a temperature, a stable reading and no step change in progress.
                if (!CurrentTemp.HasValue || !IsProbeValueStable || Nexting)
                    return false;

                // A locked reading may be captured once; after that capture _lockedReadingCaptured
                // is true and this returns false.
                if (ReadingLocked && _lockedReadingCaptured)
                    return false;

                return true;
            }
        }


        #region display value

        /// <summary>
        /// The 'captured' value 
        /// </summary>
        public string ChosenValue
        {
            get => _chosenValue;
            set
            {
                Log.Debug($"q {Question.Id} ChosenValue {value}");

                string val = value;
                string currentVal = _chosenValue;
                // Only text that parses as a decimal is stored, in its cleaned form; anything else
                // keeps the current value. Example: in a culture with a comma separator, "4.5" is
                // stored as "4,5", while "---" or "Err" leaves ChosenValue unchanged.
                if (ParseTextToDecimal(val, out string cleanedVal).HasValue)
                    val = cleanedVal;
                else
                    val = currentVal;

                SetProperty(ref _chosenValue, val);
            }
        }

        /// <summary>
        /// The temperature checking min
        /// </summary>
        public decimal? MinPassTemp
        {
            get => _minPassTemp;
            set
            {
                // MinPassTempDisplay is derived from this value, so it is re-announced.
                if (SetProperty(ref _minPassTemp, value))
                    OnPropertyChanged(nameof(MinPassTempDisplay));
            }
        }

        /// <summary>
        /// The temperature cheking max
        /// </summary>
        public decimal? MaxPassTemp
        {
            get => _maxPassTemp;
            set
            {
                // MaxPassTempDisplay is derived from this value, so it is re-announced.
                if (SetProperty(ref _maxPassTemp, value))
                    OnPropertyChanged(nameof(MaxPassTempDisplay));
            }
        }

        /// <summary>
        /// The temperature checking min
        /// </summary>
        public decimal? MinPassTempDisplay
        {
            get
            {
                // Celsius returns the bound as held; Fahrenheit converts it and rounds to a whole
                // degree. Decimal Math.Round sends midpoints to the even neighbour, so 41.5
                // becomes 42 and 40.5 becomes 40. A null bound stays null.
                if (DisplayScale == TemperatureDisplayScale.C)
                {
                    return MinPassTemp;
                }

                var scaled = TemperatureProbeQuestionareQuestion.CtoF(MinPassTemp);
                if (scaled.HasValue)
                    scaled = Math.Round(scaled.Value);

                return scaled;
            }
        }

        /// <summary>
        /// The temperature cheking max
        /// </summary>
        public decimal? MaxPassTempDisplay
        {
            get
            {
                // Same conversion and rounding as MinPassTempDisplay, applied to the upper bound.
                if (DisplayScale == TemperatureDisplayScale.C)
                {
                    return MaxPassTemp;
                }

                var scaled = TemperatureProbeQuestionareQuestion.CtoF(MaxPassTemp);
                if (scaled.HasValue)
                    scaled = Math.Round(scaled.Value);

                return scaled;
            }
        }

        /// <summary>
        /// True if checking min and value not in range
        /// </summary>
        public bool BelowMinPass
        {
            get
            {
                // Lifted comparisons with a null operand are false, so a missing reading or bound
                // never counts as below.
                if (DisplayScale == TemperatureDisplayScale.C)
                {
                    return CurrentTemp < MinPassTemp;
                }

                // In Fahrenheit both sides are rounded to whole degrees first, matching the
                // displayed numbers: a reading whose Fahrenheit value rounds to the same degree as
                // the minimum is not below it, even if its Celsius value is slightly lower.
                var temp = TemperatureProbeQuestionareQuestion.CtoF(CurrentTemp);
                if (temp.HasValue)
                    temp = Math.Round(temp.Value);

                var minPassTemp = TemperatureProbeQuestionareQuestion.CtoF(MinPassTemp);
                if (minPassTemp.HasValue)
                    minPassTemp = Math.Round(minPassTemp.Value);

                return temp < minPassTemp;
            }
        }

        /// <summary>
        /// True if checking min and value not in range
        /// </summary>
        public bool AboveMaxPass
        {
            get
            {
                // Mirrors BelowMinPass: a null side gives false, and in Fahrenheit both sides are
                // compared as rounded whole degrees.
                if (DisplayScale == TemperatureDisplayScale.C)
                {
                    return CurrentTemp > MaxPassTemp;
                }

                var temp = TemperatureProbeQuestionareQuestion.CtoF(CurrentTemp);
                if (temp.HasValue)
                    temp = Math.Round(temp.Value);

                var maxPassTemp = TemperatureProbeQuestionareQuestion.CtoF(MaxPassTemp);
                if (maxPassTemp.HasValue)
                    maxPassTemp = Math.Round(maxPassTemp.Value);

                return temp > maxPassTemp;
            }
        }
        #endregion

        public override void ViewAppearing()
        {
            base.ViewAppearing();
            // IsConnected is cleared and then refreshed from the manager during registration;
            // clearing Nexting allows captures again when the step is shown anew.
            IsConnected = false;
            Nexting = false;
            RegisterForProbeManagerEvents();
        }

        public override void ViewDisappearing()
        {
            base.ViewDisappearing();
            // Stops handling probe events while the view is hidden.
            DeregisterForProbeManagerEvents();
        }

        public override void BeforeWorkFlowNextTriggered()
        {
            // Nexting is set before the base call so no capture can slip in while the step moves
            // on, and the handlers are removed afterwards.
            Nexting = true;
            base.BeforeWorkFlowNextTriggered();

            DeregisterForProbeManagerEvents();
        }

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        Command _probeInfoCommand;
        /// <summary>
        /// Info command
        /// </summary>
        public Command ProbeInfoCommand => _probeInfoCommand ?? (_probeInfoCommand = new Command(() => ExecuteProbeInfoCommand()));


        /// <summary>
        /// The CanExecute delegate reads CanCapture; the ChangeCanExecute calls elsewhere make
        /// bound controls ask it again.
        /// </summary>
        Command _captureCommand;
        /// <summary>
        /// Cpture command
        /// </summary>
        public Command CaptureCommand => _captureCommand ?? 
            (_captureCommand = new Command(() => ExecuteScreenTapCaptureCommand(), () => CanCapture));

        /// <summary>
        /// Used when the probe's own button triggers a capture; passing true skips reporting the
        /// capture back to the manager.
        /// </summary>
        private void ExecuteProbeCaptureCommand()
        {
            ExecuteCaptureCommand(true);
        }

        private void ExecuteScreenTapCaptureCommand()
        {
            ExecuteCaptureCommand(false);
        }


        private void ExecuteCaptureCommand(bool fromProbe)
        {
            // Re-checked here because the probe-button path calls this directly instead of going
            // through the command.
            if (!CanCapture)
                return;

            Log.Debug("ExecuteCaptureCommand");

            // ChosenValue gets the displayed text in the current scale, while _lastCaptureC and
            // the proposed answer keep the Celsius value. Copying ReadingLocked means capturing a
            // locked reading blocks any later capture.
            ChosenValue = CurrentReading;
            _lastCaptureC = CurrentTemp;
            _lockedReadingCaptured = ReadingLocked;

            SetProposedAnswer(_lastCaptureC, _currentTempSensorSourceType);

            // Only a screen-tap capture is reported to the probe manager.
            if (!fromProbe)
            {
                _probeManager?.AppDidCapture();
            }

            // With auto-next, Nexting blocks further captures while the 800 ms HUD shows the
            // captured text, and its callback then runs the step's next command on the main
            // thread.
            if (Question.AutoNextOnCapture)
            {
                Nexting = true;
                var hud = Mvx.IoCProvider.Resolve<IHud>();
                string label = $"Captured {CurrentReading}";
                hud.ShowWithTimeout(label, TimeSpan.FromMilliseconds(800), () =>
                {
                    //WARNING: this gets called from another thread, dispatch back to UI thread
                    Device.BeginInvokeOnMainThread(()=> StepViewModel.NextStepCommand.Execute(null));
                });
            }
        }

        private void ExecuteProbeInfoCommand()
        {
            // Nothing is shown when there is no manager or it returns no device info.
            ProbeDeviceInfo info = _probeManager?.GetConnectedDeviceInfo();
            if (info != null)
            {
                Mvx.IoCProvider.Resolve<IUserDialogs>().Alert(
                    $"Device: {info.DeviceName}\nSerial: {info.SerialNumber}\nID: {info.DeviceId}\nBattery: {info.BatteryLevel}%",
                    "Probe Information", AppResource.Dlg_OK);
            }
        }

        private void SetProposedAnswer(decimal? temperatureC, string source)
        {
            Log.Debug($"set proposed answer, temperatureC {temperatureC}, source: {source}");

            // Example: 3.14159 is stored as "3.1" with a period in every culture; a null
            // temperature clears the answer to an empty string but keeps the given source.
            if (temperatureC.HasValue)
            {
                // Always store the ProposedAnswer in Celsius, for consistency.
                Question.ProposedAnswer = temperatureC.Value.ToString("0.0", CultureInfo.InvariantCulture);
                Question.AnswerSource = source;
            }
            else
            {
                Question.ProposedAnswer = string.Empty;
                Question.AnswerSource = source;
            }

            // The scale flag is refreshed on every call, so it follows the scale shown when the
            // answer was last set.
            Question.DoValidationInFahrenheit = DisplayScale == TemperatureDisplayScale.F;

            // ProposedAnswer is announced so bindings on it re-read the question's new value.
            OnPropertyChanged(nameof(ProposedAnswer));
        }

        public void ManualValueStarted()
        {
            // This is called from the view when someone clears the existing text,
            // prior to editing the manual number. We want to reset the ProposedAnswer
            // and AnswerSource as we wish the new manual numeric entry to become 
            // the _real_ captured value.
            SetProposedAnswer(null, Question.AnswerSource);
        }

        public void ManualValueEntered(string val)
        {
            // Unused at present
        }

        public void ManualValueCompleted(string val)
        {
            // This is called when someone has finished editing the manual numeric value,
            // and pressed 'Done'. We want to parse the value and update the ProposedAnswer,
            // and also adjust the AnswerSource to reflect that the 'real' source of this
            // value is a manual number entry.
            decimal? temperatureC = ParseTextToDecimal(val, out string cleanedText);
            // Holds the Celsius value to store; it stays null when the text does not parse, which
            // clears the proposed answer.
            decimal? temperatureToStore = temperatureC;

            // ParseTextToDecimal returns a temperature in the displayed scale, which needs
            // to be converted into Celsius for storage.
            if (DisplayScale == TemperatureDisplayScale.F && temperatureC.HasValue)
            {
                temperatureToStore = TemperatureProbeQuestionareQuestion.FtoC(temperatureC).Value;
            }

            // Only a probe-sourced answer with a previous capture can keep its source, and only
            // when the entry converts to exactly the captured Celsius value. Decimal equality
            // ignores trailing zeros, so in Celsius "4" or "4.00" after capturing 4.0 keeps
            // "probe", while "4.5" switches to "manual". Any other source, such as "ir", always
            // becomes "manual".
            if (Question.AnswerSource == "probe" && _lastCaptureC != null)
            {
                // Only pickup the captured temperature value if it is the same while the scale has just changed.
                if (temperatureToStore == null || temperatureToStore != _lastCaptureC)
                {
                    SetProposedAnswer(temperatureToStore, "manual");
                }
                else
                {
                    SetProposedAnswer(_lastCaptureC.Value, Question.AnswerSource);
                }
            }
            else
            {
                SetProposedAnswer(temperatureToStore, "manual");
            }
        }

        /// <summary>
        /// Called from the constructor; the source defaults to "probe" until a reading sets it.
        /// </summary>
        private void Reset()
        {
            CurrentReading = BlankReading;
            CurrentTemp = null;

            ReadingLocked = false;
            _lockedReadingCaptured = false;
            IsProbeValueStable = false;
            ProbeHasError = false;

            _currentTempSensorSourceType = "probe";
        }

        private decimal? ParseTextToDecimal(string text, out string cleanedText)
        {
            // The localised culture is used only to pick the separator; decimal.Parse without a
            // provider then reads the text with the current thread culture.
            var ls = Mvx.IoCProvider.Resolve<ILocalise>();
            CultureInfo culture = ls.GetCurrentCultureInfo();
            string actualText = text;

            try
            {
                //WARNING: since the Parse() function below seems to be non-culture specific
                //ensure we fix up the string here
                if (culture.NumberFormat.NumberDecimalSeparator == ",")
                {
                    // Example: in a comma culture "-2.5" becomes "-2,5" before parsing.
                    actualText = actualText.Replace(".", ",");
                }

                cleanedText = actualText;
                return decimal.Parse(actualText);
            }
            catch
            {
                // Any failure, including null or non-numeric text such as "---", returns null and
                // hands back the original text unchanged.
                cleanedText = text;
                return null;
            }
        }

        #region event handlers

        /// <summary>
        /// Battery level is taken from the connect event, then the command re-queries CanCapture on
        /// the main thread.
        /// </summary>
        private void ProbeManager_OnProbeConnected(ProbeConnectedEventArgs e)
        {
            IsConnected = true;

            //support battery strip update, if supported
            SetBatteryFromProbeValue(e.BatteryLevel);

            Device.BeginInvokeOnMainThread(() =>
            {
                CaptureCommand.ChangeCanExecute();
            });
        }

        private void ProbeManager_OnProbeDisconnected(ProbeDisconnectedEventArgs e)
        {
            // All updates run on the main thread. A locked reading stays on screen through a
            // disconnect; otherwise the reading is blanked and marked unstable, which makes
            // CanCapture false. The status returns to searching only while the manager is ready.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsConnected = false;
                _batteryPercent = null;

                if (_probeManager?.IsReady ?? false)
                {
                    StatusMessage = AppResource.Probe_Searching;
                }

                if (!ReadingLocked)
                {
                    CurrentReading = BlankReading;
                    CurrentTemp = null;
                    IsProbeValueStable = false;

                    CaptureCommand.ChangeCanExecute();
                }
            });
        }

        private void ProbeManager_OnProbeLost(ProbeDisconnectedEventArgs e)
        {
            // Handled exactly as a disconnect.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsConnected = false;
                _batteryPercent = null;

                if (_probeManager?.IsReady ?? false)
                {
                    StatusMessage = AppResource.Probe_Searching;
                }

                if (!ReadingLocked)
                {
                    CurrentReading = BlankReading;
                    CurrentTemp = null;
                    IsProbeValueStable = false;

                    CaptureCommand.ChangeCanExecute();
                }
            });
        }

        private void ProbeManager_OnProbeButtonPressed(TemperatureProbeReadingEventArgs args)
        {
            Log.Debug($"OnProbeButtonPressed q {Question.Id}");
            // Probe events are posted to the main thread before any view-model state changes.
            Device.BeginInvokeOnMainThread(() => ProcessProbeButtonPressed(args));
        }

        private void ProbeManager_OnReadingObtained(TemperatureProbeReadingEventArgs args)
        {
            Log.Debug($"OnReadingObtained q {Question.Id}");
            Device.BeginInvokeOnMainThread(() => ProcessReadingObtained(args));
        }

        private void ProbeManager_OnStatusChange(ProbeManagerStatusEventArgs args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Log.Debug($"OnStatusChanged : {args.AdapterStatus}, {args.OperationStatus}");

                // An empty operation status means only the adapter state counts: unauthorised,
                // unknown or unsupported shows unavailable, any other adapter state shows
                // searching. Operation statuses other than "connecting" or "searching" leave the
                // message as it was.
                if (string.IsNullOrEmpty(args.OperationStatus))
                {
                    if (args.AdapterStatus == BluetoothAdapterStatus.Unauthorized || 
                        args.AdapterStatus == BluetoothAdapterStatus.Unknown ||
                        args.AdapterStatus == BluetoothAdapterStatus.Unsupported)
                    {
                        StatusMessage = AppResource.Probe_Bluetooth_Unavailable;
                    }
                    else
                    {
                        StatusMessage = AppResource.Probe_Searching;
                    }
                }
                else if (args.OperationStatus == "connecting")
                {
                    StatusMessage = AppResource.Probe_Connecting;
                }
                else if (args.OperationStatus == "searching")
                {
                    StatusMessage = AppResource.Probe_Searching;
                }
            });
        }

        private void ProcessProbeButtonPressed(TemperatureProbeReadingEventArgs args)
        {
            // A normal capture happens when the command allows it; otherwise a press that arrives
            // with a stable flag, a capture request and a raw temperature is promoted to a stable
            // reading first.
            if (CaptureCommand.CanExecute(null))
            {
                ExecuteProbeCaptureCommand();
            }
            else if (args.ReadingData.ProbeSaysItIsStable && args.ReadingData.CaptureRequested)
            {
                // Ok, here we have a special case where we've received
                // a capture-request and a stable reading flag at the same time.
                // This is because the button was physically pressed in line with
                // a stable value - and we need to ensure the question recognises
                // this. So here we take the temperature from the probe and set
                // it properly.
                if (args.ReadingData.TemperatureInCelsius != null)
                {
                    // Copying the raw value into the stable field sends ProcessReadingObtained
                    // down its stable branch, which can set IsProbeValueStable and lock the
                    // reading so the second CanExecute check can pass. If the reading is already
                    // locked, ProcessReadingObtained returns at once and nothing changes.
                    args.ReadingData.StableTemperatureInCelsius = args.ReadingData.TemperatureInCelsius;

                    ProcessReadingObtained(args);

                    if (CaptureCommand.CanExecute(null))
                    {
                        ExecuteProbeCaptureCommand();
                    }
                }
            }
        }

        private void SetBatteryFromProbeValue(int? battery)
        {
            _batteryPercent = battery;

            // Strict greater-than decides each band: 80 gives Battery100, 75 gives Battery75, 50
            // gives Battery50, and 25 or less, including negatives, gives Battery25. An unknown
            // (null) level shows Battery100.
            if (battery == null)
            {
                ProbeBatteryLevel = BatteryLevel.Battery100;
            }
            else if (battery > 75)
            {
                ProbeBatteryLevel = BatteryLevel.Battery100;
            }
            else if (battery > 50)
            {
                ProbeBatteryLevel = BatteryLevel.Battery75;
            }
            else if (battery > 25)
            {
                ProbeBatteryLevel = BatteryLevel.Battery50;
            }
            else
            {
                ProbeBatteryLevel = BatteryLevel.Battery25;
            }
        }

        #endregion

        #region Probe events register

        private void RegisterForProbeManagerEvents()
        {
            Log.Debug($"RegisterForProbeManagerEvents");

            if (_probeManager != null)
            {
                // Connection state is refreshed on every call, even when already subscribed.
                IsConnected = _probeManager.IsConnected();

                // The flag stops a repeated ViewAppearing from adding each handler twice.
                if (!_subscribedToProbeEvents)
                {
                    _probeManager.OnReadingObtained += ProbeManager_OnReadingObtained;
                    _probeManager.OnProbeButtonPressed += ProbeManager_OnProbeButtonPressed;
                    _probeManager.OnProbeConnected += ProbeManager_OnProbeConnected;
                    _probeManager.OnProbeDisconnected += ProbeManager_OnProbeDisconnected;
                    _probeManager.OnProbeLost += ProbeManager_OnProbeLost;
                    _probeManager.OnStatusChange += ProbeManager_OnStatusChange;

                    _subscribedToProbeEvents = true;
                }
            }
        }

        private void DeregisterForProbeManagerEvents()
        {
            Log.Debug($"DeregisterForProbeManagerEvents");

            if (_probeManager != null)
            {
                _probeManager.OnReadingObtained -= ProbeManager_OnReadingObtained;
                _probeManager.OnProbeButtonPressed -= ProbeManager_OnProbeButtonPressed;
                _probeManager.OnProbeConnected -= ProbeManager_OnProbeConnected;
                _probeManager.OnProbeDisconnected -= ProbeManager_OnProbeDisconnected;
                _probeManager.OnProbeLost -= ProbeManager_OnProbeLost;
                _probeManager.OnStatusChange -= ProbeManager_OnStatusChange;

                // Cleared so the next registration subscribes again.
                _subscribedToProbeEvents = false;
            }
        }

        private void ProcessReadingObtained(TemperatureProbeReadingEventArgs args)
        {
            // A locked reading is frozen: later probe readings are ignored until Reset.
            if (ReadingLocked)
                return;

            // Missing reading data throws rather than showing a blank.
            TemperatureProbeReadingData data = args.ReadingData ?? throw new Exception("ReadingData should be valid");

            // Each reading starts blank with no temperature and the default "probe" source, and
            // the branches below fill these in. With no error and neither temperature present, the
            // display stays "---" and stability is left as it was.
            string text = BlankReading;
            CurrentTemp = null;
            SetCurrentTempSourceType(TemperatureProbeReadingSource.Unknown);

            // An error shows "Err" and leaves CurrentTemp null, so capture is off; stability is
            // not changed here.
            if (data.HasErrors)
            {
                text = ErrorReading;
                ProbeHasError = true;
            }
            else
            {
                ProbeHasError = false;

                decimal? temp = null;

                if (data.StableTemperatureInCelsius != null)
                {
                    temp = (decimal)data.StableTemperatureInCelsius;

                    IsProbeValueStable = true;
                    // Locking needs no "not okay to record" flag, at least one stable bound, and
                    // the value within every bound that is set. Example: with MinStableValue 60
                    // and no maximum, a stable 72.3 locks, 55 shows as stable and can be captured
                    // but does not lock, and with no bounds nothing ever locks.
                    bool okToRecord = true;

                    if (data.ProbeUnstableNotOkToRecord)
                    {
                        IsProbeValueStable = false;
                        okToRecord = false;
                    }
                    else if ((Question.MinStableValue.HasValue && temp < Question.MinStableValue)
                        || (Question.MaxStableValue.HasValue && temp > Question.MaxStableValue)
                        || (!Question.MinStableValue.HasValue && !Question.MaxStableValue.HasValue))
                    {
                        okToRecord = false;
                    }

                    if (okToRecord)
                    {
                        // Locking here makes this the last reading taken. CanCapture still allows
                        // one capture, and after that _lockedReadingCaptured blocks any more.
                        ReadingLocked = true;
                    }

                    // CurrentTemp always holds Celsius; only the text below is converted.
                    CurrentTemp = temp;
                    SetCurrentTempSourceType(data.Source);

                    // Fahrenheit text is a whole number; Celsius text has one decimal formatted
                    // with the current culture, so a comma-separator culture shows 72.34 as
                    // "72,3".
                    if (DisplayScale == TemperatureDisplayScale.F)
                    {
                        var scaled = TemperatureProbeQuestionareQuestion.CtoF(temp);
                        temp = scaled.Value;
                        temp = Math.Round(temp.Value);
                        text = temp.ToString();
                    }
                    else
                    {
                        text = temp.Value.ToString("0.0");
                    }
                }
                else if (data.TemperatureInCelsius != null)
                {
                    temp = (decimal)data.TemperatureInCelsius;

                    // A reading without a stable value is shown but marked unstable, so CanCapture
                    // stays false until a stable one arrives.
                    IsProbeValueStable = false;
                    CurrentTemp = temp;
                    SetCurrentTempSourceType(data.Source);

                    if (DisplayScale == TemperatureDisplayScale.F)
                    {
                        var scaled = TemperatureProbeQuestionareQuestion.CtoF(temp);
                        temp = scaled.Value;
                        temp = Math.Round(temp.Value);
                        text = temp.ToString();
                    }
                    else
                    {
                        text = temp.Value.ToString("0.0");
                    }
                }
            }

            // Set last so the CanCapture notification from this setter sees the updated
            // temperature and flags.
            CurrentReading = text;
        }

        #endregion

        private void SetCurrentTempSourceType(TemperatureProbeReadingSource btSource)
        {
            // Thermocouple and any unrecognised source, including Unknown, map to "probe"; only Ir
            // maps to "ir".
            switch (btSource)
            {
                case TemperatureProbeReadingSource.Thermocouple:
                    _currentTempSensorSourceType = "probe";
                    break;
                case TemperatureProbeReadingSource.Ir:
                    _currentTempSensorSourceType = "ir";
                    break;
                default:
                    _currentTempSensorSourceType = "probe";
                    break;
            }
        }
    }
}
