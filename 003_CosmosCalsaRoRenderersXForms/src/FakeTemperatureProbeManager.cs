/*
 * Simulates a temperature probe. Connecting starts a one-second recurring schedule, and each tick
 * runs on the main thread. There the device's current latitude, when available, replaces
 * FakeReading, and a reading event carries that value as both the current and the stable
 * temperature. Whether the probe counts as connected depends only on whether the schedule handle
 * is held. Battery level, readiness and device info are fixed values.
 */
using Cosmos.CalsaRo.Renderers.SmartCore;
using System;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.XForms.Extensions;
using System.Reactive.Concurrency;
using Xamarin.Essentials;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class FakeTemperatureProbeManager : ITemperatureProbeManager
    {
        private IDisposable _refreshSchedule;
        public int? BatteryLevel => 100;
        public bool IsReady => true;

        public event TemperatureReadingObtainedEventHandler OnReadingObtained;
        public event TemperatureProbeButtonPressedEventHandler OnProbeButtonPressed;
        public event ProbeConnectedEventHandler OnProbeConnected;
        public event ProbeDisconnectedEventHandler OnProbeDisconnected;
        public event ProbeLostEventHandler OnProbeLost;
        public event ProbeManagerStatusEventHandler OnStatusChange;
        public float FakeReading { get; set; }

        public FakeTemperatureProbeManager(float fakeReading)
        {
            FakeReading = fakeReading;
        }

        public void Connect()
        {
            // Disposing any earlier schedule first stops repeated Connect calls from stacking
            // timers that would each raise readings.
            _refreshSchedule?.Dispose();
            var refreshInterval = TimeSpan.FromSeconds(1);
            var refreshAction = new Action(() =>
            {
                // Each tick only posts work to the main thread, so the location lookup and event
                // handlers run there rather than on the scheduler's thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await RefreshBackgroundAsync();
                });
            });

            _refreshSchedule = Scheduler.Default.ScheduleRecurringAction(refreshInterval, refreshAction);
        }

        private async Task RefreshBackgroundAsync()
        {
            try
            {
                // A denied permission or disabled location service is swallowed, as is a null
                // location. The event still fires with the previous FakeReading. Latitude 51.5
                // yields 51.5 as the reading.
                var location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best));
                if (location != null)
                {
                    FakeReading = (float)location.Latitude;
                }
            }
            catch (PermissionException) { }
            catch (FeatureNotEnabledException) { }

            var readingData = new TemperatureProbeReadingEventArgs(new TemperatureProbeReadingData(TemperatureProbeReadingSource.Immediate)
            {
                TemperatureInCelsius = FakeReading,
                StableTemperatureInCelsius = FakeReading
            });

            OnReadingObtained?.Invoke(readingData);
        }

        public Task ConnectAsync()
        {
            Connect();
            return Task.CompletedTask;
        }

        public void Disconnect()
        {
            _refreshSchedule?.Dispose();
            // Clearing the field is what makes IsConnected return false; Dispose alone would leave
            // the handle set.
            _refreshSchedule = null;
        }

        public Task DisconnectAsync()
        {
            Disconnect();
            return Task.CompletedTask;
        }

        public Task SoftDisconnectAync() => Task.CompletedTask; 

        public ProbeDeviceInfo GetConnectedDeviceInfo() =>  new ProbeDeviceInfo()
        {
            BatteryLevel = 100,
            DeviceName = "Probe",
            SerialNumber = "12345"
        }; 

        public void AppDidCapture() { }

        public bool IsConnected() => _refreshSchedule != null;
    }
}
