/*
 * Shows live readings and the battery level from a temperature probe while the page is on screen.
 * A probe manager is resolved only when the app settings name a probe type other than none;
 * without one, all probe handling is skipped. When the page appears, readings are subscribed and,
 * if no probe is connected, a connect starts behind a cancellable progress dialog. The connected
 * event closes that dialog, and leaving the page unsubscribes, disconnects and hides it.
 */
using Acr.UserDialogs;
using Cosmos.CalsaRo.Renderers.SmartCore;
using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Navigation;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class ThermometerViewModel : BasePageViewModel
    {
        private readonly IMvxNavigationService _navigationService;
        private ITemperatureProbeManager _temperatureProbeManager;

        private IUserDialogs _dialogs;
        private IProgressDialog _connectDialog = null;

        public ThermometerViewModel(IMvxLogProvider logProvider,
                                 IMvxNavigationService navigationService) 
                                : base(logProvider, navigationService, false)
        {
            // check to make sure we have a probe before initializing the probe
            // manager
            IAppSettings appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();

            // Tell the user what is going on
            _dialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();

            // With no probe configured _temperatureProbeManager stays null. Every later probe call
            // checks for null first.
            if (appSettings.ProbeType != "temperature_probetype_none")
            {
                _temperatureProbeManager = Mvx.IoCProvider.Resolve<ITemperatureProbeManager>();
                _temperatureProbeManager.OnProbeConnected += HandleOnProbeConnected;
                _temperatureProbeManager.OnProbeDisconnected += HandleOnProbeDisconnected;
                _temperatureProbeManager.OnProbeLost += HandleOnProbeLost;
            }
        }

        public override void ViewAppearing()
        {
            base.ViewAppearing();
        }

        public override void ViewAppeared()
        {
            base.ViewAppeared();

            if (_temperatureProbeManager != null)
            {
                // This subscription is paired with the removal in ViewDisappearing, so showing the
                // page again does not add a second handler.
                _temperatureProbeManager.OnReadingObtained += TemperatureReadingObtained;

                if (!_temperatureProbeManager.IsConnected())
                {
                    _temperatureProbeManager.Connect();

                    var theConfig = new ProgressDialogConfig();
                    // Cancelling drops the connection attempt; the dialog is the only feedback
                    // shown while waiting.
                    theConfig.SetCancel("Cancel", () =>
                    {
                        if(_temperatureProbeManager != null)
                        {
                            _temperatureProbeManager.Disconnect();
                        }
                    });
                    theConfig.IsDeterministic = false;
                    theConfig.MaskType = MaskType.None;
                    theConfig.Title = "Press the probe button to wake the probe";
                    _connectDialog = _dialogs.Progress(theConfig);
                }
            }
        }

        private void TemperatureReadingObtained(TemperatureProbeReadingEventArgs args)
        {
            // The probe managers raise the structured form, which carries no text.
            Temperature = args.Reading ?? args.ReadingData?.TemperatureInCelsius?.ToString("0.0");
        }

        public override void ViewDisappearing()
        {
            base.ViewDisappearing();

            if (_temperatureProbeManager != null)
            {
                _temperatureProbeManager.OnReadingObtained -= TemperatureReadingObtained;
                // The probe is disconnected on every disappearance, and the next ViewAppeared
                // connects it again.
                _temperatureProbeManager.Disconnect();

                if (_connectDialog != null)
                {
                    _connectDialog.Hide();
                    _connectDialog = null;
                }
            }
        }

        private void HandleOnProbeConnected(ProbeConnectedEventArgs e)
        {
            // For example, a battery level of 85 shows as "85%".
            BatteryLevel = $"{e.BatteryLevel}%";
            if (_connectDialog != null)
            {
                // The reference is cleared so ViewDisappearing does not hide a dialog that is
                // already gone.
                _connectDialog.Hide();
                _connectDialog = null;
            }
        }

        private void HandleOnProbeLost(ProbeDisconnectedEventArgs e)
        {
			// A reconnect is requested only when the manager reports it will not reconnect by
			// itself.
			if (e.WillReconnect == false)
            {
                if (_temperatureProbeManager != null)
                {
                    _temperatureProbeManager.Connect();
                }
            }
        }

        private void HandleOnProbeDisconnected(ProbeDisconnectedEventArgs e)
        {

        }

        private string _batteryLevel = string.Empty;
        public string BatteryLevel
        {
            get
            {
                return _batteryLevel;
            }

            set
            {
                SetProperty(ref _batteryLevel, value);
            }
        }

        private string _temperature = string.Empty;
        public string Temperature
        {
            get
            {
                return _temperature;
            }

            set
            {
                SetProperty(ref _temperature, value);
            }
        }
    }
}
