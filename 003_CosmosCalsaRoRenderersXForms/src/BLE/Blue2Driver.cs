/*
 * Talks to a Bluetooth LE temperature probe: it finds the probe's services, sets it up, and
 * streams its ASCII temperature notifications as parsed ProbeEvent values. BindTo looks up the
 * battery, device-information and custom temperature services in turn, and hands each one it finds
 * to a discovery handler. The temperature handler writes the auto-off, scale and timing settings.
 * StartReading builds one shared, replayed stream that turns notification text into reading data
 * through CreateDataFromProbeText. Close stops notifications, disposes the watcher, drops the
 * cached stream, then asks the probe to disconnect and waits for it.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Plugin.BluetoothLE;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.XForms.BLE;
using System.Text;
using System.Reactive.Disposables;
using System.Collections.Generic;
using MvvmCross;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    /// <summary>
    /// Driver for new (late 2019) Bluetooth smart-core temperature capture device.
    /// </summary>
    public class Blue2Driver : BaseBleProbeDriver
    {
        /// <summary>
        /// The service GUID is parsed once into TemperatureServiceUuid, while each characteristic
        /// string is parsed again with Guid.Parse or new Guid every time it is used.
        /// </summary>
        private static string TEMPERATURE_SERVICE_UUID = "F2B32C77-EA68-464B-9CD7-A22CBFFB98BD";
        private static string ASCII_TEMP_CHARACTERISTIC_UUID = "78544003-4394-4FC2-8CFD-BE6A00AA701B"; // R, N, I
        private static string MEASUREMENT_SCALE_CHARACTERISTIC_UUID = "28EF0770-3640-4565-A99B-D07CF6A9103F"; // R, W, N, I
        private static string AUTO_OFF_CHARACTERISTIC_UUID = "7d53f0b7-33aa-4939-98c6-39fcd1fa9b06"; // R, W, N, I
        private static string MEAS_TIMING_CHARACTERISTIC_UUID = "4134a840-cbfa-455a-a3a9-6b78cc64dc72";  // R, W, I
        private static string RESET_SLEEP_TIMER_CHARACTERISTIC_UUID = "67586205-9CDE-4B5C-A565-57197E3B7319"; // W
        private static string DISCONNECT_CHARACTERISTIC_UUID = "C717CBAE-241C-4856-9829-A26351BAE626"; // W
        private static Guid TemperatureServiceUuid = new Guid(TEMPERATURE_SERVICE_UUID);

        /// <summary>
        /// Subscription to the ASCII characteristic's notifications; it is disposed both by the
        /// stream's cleanup action and by Close.
        /// </summary>
        private IDisposable _temperatureWatcher;
        private IGattCharacteristic _asciiTempChar;
        /// <summary>
        /// Cached shared stream, so repeated StartReading calls reuse one notification setup; it is
        /// reset to null on stream error and in Close.
        /// </summary>
        private IObservable<ProbeEvent> _probeEventOb;

        /// <summary>
        /// Stores the device used by StartReading, AppDidCapture and Close; BindTo works on its own
        /// device argument and does not assign _device.
        /// </summary>
        internal Blue2Driver(IDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// BindTo allows for the driver to bind to the service during the discovery process. 
        /// This allows for a more responsive UI.
        /// </summary>

        public async override Task<bool> BindTo(IDevice device, bool useFahrenheit, TimeSpan suggestedTimeout)
        {
            Log.Debug($"{nameof(Blue2Driver)} {nameof(BindTo)} {device.Uuid}");
            _useFahrenheit = useFahrenheit;
            // Short hex service IDs are parsed with base 16 and widened into full GUIDs by
            // UuidFromPartial.
            var batteryUuid = GuidExtension.UuidFromPartial(Convert.ToInt32(BATTERY_SERVICE_UUID, 16));
            var devinfoUuid = GuidExtension.UuidFromPartial(Convert.ToInt32(DEVICE_INFORMATION_SERVICE_UUID, 16));

            IGattService gBatterySevice = null;
            IGattService gDevinfoSevice = null;
            IGattService gTempService = null;

            // Each of the three lookups gets this timeout on its own, so binding can take up to
            // about three times suggestedTimeout.
            var timeout = suggestedTimeout;
            // The lookups run in order battery, device info, temperature; a timeout or error in an
            // earlier one skips all later ones.
            try
            {
                // battery
                var battery = await device.GetKnownService(batteryUuid).Timeout(timeout);
                if (battery != null)
                {
                    gBatterySevice = battery;
                    await OnBatteryServiceDiscovered(gBatterySevice);
                }

                // Device Information (dev info)
                var info = await device.GetKnownService(devinfoUuid).Timeout(timeout);
                if (info != null)
                {
                    gDevinfoSevice = info;
                    await OnDeviceInfoServiceDiscovered(gDevinfoSevice);
                }

                // Temperature Service 
                var tempService = await device.GetKnownService(TemperatureServiceUuid).Timeout(timeout);
                if (tempService != null)
                {
                    gTempService = tempService;
                    await OnTemperatureServiceDiscovered(gTempService);
                }
            }
            catch (TimeoutException ex)
            {
                // Timeouts are caught before the general handler so they are tracked under their
                // own event name; the Got flags show which services were found before the failure.
                Log.Warning("BindTo Timeout: " + ex.Message);
                Mvx.IoCProvider.Resolve<ITracker>().Track("BleBindToTimeout", new Dictionary<string, string>() { { "DeviceId", device.Uuid.ToString() }, { "Name", device.Name }, { "Msg", ex.Message }, { "GotBattery", gBatterySevice != null ? "true" : "false" }, { "GotDeviceInfo", gDevinfoSevice != null ? "true" : "false" }, { "GotTemperatureService", gTempService != null ? "true" : "false" } });
                return false;
            }
            catch (Exception ex)
            {
                Log.Warning("BindTo error: " + ex.Message);
                Mvx.IoCProvider.Resolve<ITracker>().Track("BleBindToException", new Dictionary<string, string>() { { "DeviceId", device.Uuid.ToString() }, { "Name", device.Name }, { "Msg", ex.Message }, { "GotBattery", gBatterySevice != null ? "true" : "false" }, { "GotDeviceInfo", gDevinfoSevice != null ? "true" : "false" }, { "GotTemperatureService", gTempService != null ? "true" : "false" } });
                return false;
            }

            // True only means nothing threw; a service that came back null just skipped its
            // handler, so not all three are guaranteed.
            return true;
        }

        public async override Task Close()
        {
            // Only BleException is logged here; any other exception from disabling notifications
            // leaves Close early without disconnecting.
            if (_asciiTempChar != null)
            {
                try
                {
                    await _asciiTempChar?.DisableNotifications();
                }
                catch (BleException ex)
                {
                    Log.Error("Close error: " + ex.Message);
                }
                _asciiTempChar = null;
            }

            if (_temperatureWatcher != null)
            {
                _temperatureWatcher.Dispose();
                _temperatureWatcher = null;
            }

            _probeEventOb = null;

            if (_device != null)
            {
                // The disconnect byte is written only while connected, and a failed write is just
                // logged so the connection is still cancelled.
                if (_device.IsConnected())
                {
                    try
                    {
                        await _device?.WriteCharacteristic(new Guid(TEMPERATURE_SERVICE_UUID), new Guid(DISCONNECT_CHARACTERISTIC_UUID), new byte[] { 0x01 });
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                }

                _device.CancelConnection();
                // Waits for the first disconnection signal after cancelling, so _device is cleared
                // only once the link is down.
                await _device.WhenDisconnected().Take(1);
            }

            _device = null;
        }

        /// <summary>
        /// Writes 0x01 to the reset-sleep-timer characteristic after a capture; any exception,
        /// including one caused by a null device, is logged, not thrown.
        /// </summary>
        public async override Task AppDidCapture()
        {
            try
            {
                await _device?.WriteCharacteristic(new Guid(TEMPERATURE_SERVICE_UUID), new Guid(RESET_SLEEP_TIMER_CHARACTERISTIC_UUID), new byte[] { 0x01 });
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Runs three read-compare-write steps in order, and writes each setting only when the
        /// probe's current value differs.
        /// </summary>
        private async Task OnTemperatureServiceDiscovered(IGattService service)
        {
            // set auto off
            byte autoOffMin = 20;
            // Only the first byte is checked; for example a reading of 10 leads to writing 20, and
            // a reading of 20 writes nothing.
            var autoOff = await service.GetKnownCharacteristics(Guid.Parse(AUTO_OFF_CHARACTERISTIC_UUID));
            {
                var result = await autoOff.Read();
                Log.Debug($"Read auto-off (idle time before light sleep)");
                byte[] bytes = result.Data;
                byte val = bytes[0];
                Log.Debug($"Auto Off: {val} mins");
                if (val != autoOffMin)
                {
                    await autoOff.Write(new byte[] { autoOffMin });
                }
            }

            // measurement scale
            var measScale = await service.GetKnownCharacteristics(Guid.Parse(MEASUREMENT_SCALE_CHARACTERISTIC_UUID));
            {
                var result = await measScale.Read();
                var bytes = result.Data;
                // The scale is compared as an exact ASCII string; for example "C" with
                // _useFahrenheit true writes "F", and any value other than "C" or "F" is left as
                // is.
                var unit = Encoding.ASCII.GetString(bytes);
                Console.WriteLine(unit);
                if (_useFahrenheit == false && unit == "F")
                {
                    var setResult = await measScale.Write(Encoding.ASCII.GetBytes("C"));
                }
                else if (_useFahrenheit == true && unit == "C")
                {
                    var setResult = await measScale.Write(Encoding.ASCII.GetBytes("F"));
                }
            }

            // turn on measurement timing
            var measTiming = await service.GetKnownCharacteristics(Guid.Parse(MEAS_TIMING_CHARACTERISTIC_UUID));
            {
                var result = await measTiming.Read();
                Log.Debug($"Read measurement timing");
                byte[] bytes = result.Data;
                byte val = bytes[0];
                Log.Debug($"Measurement timing: {val}");
                // Measurement timing is forced to the value 1 if the probe reports anything else.
                if (val != 1)
                {
                    await measTiming.Write(new byte[] { 1 });
                }
            }
        }

        /// <summary>
        /// Gets the stream of events for BleProbeDevice.IProbe
        /// </summary>
        public override IObservable<ProbeEvent> StartReading()
        {
            // A missing device gives an error stream rather than an exception thrown by this call.
            if (_device == null)
            {
                return Observable.Throw<ProbeEvent>(new Exception($"{nameof(Blue2Driver)} _device is null in StartReading()"));
            }

            Log.Debug($"{nameof(Blue2Driver)} {this._device.Uuid} {nameof(this.StartReading)}");
            if (_probeEventOb != null)
            {
                Log.Debug($"{nameof(Blue2Driver)} {this._device.Uuid} _probeEventOb already exists");
            }

            // Replay(1).RefCount runs the Create body for the first subscriber and gives later
            // subscribers the latest event at once; when the last one unsubscribes, the cleanup
            // runs. The Do step clears the cache on error so the next call starts fresh.
            _probeEventOb = _probeEventOb ?? Observable.Create<ProbeEvent>(async (ob) =>
            {
                Log.Debug($"{nameof(Blue2Driver)} {this._device.Uuid} _probeEventOb create, looking for temperature service");

                // A lookup that runs past the fixed 10-second timeout throws inside the async
                // Create and reaches subscribers as OnError.
                IGattService service = await _device.GetKnownService(TemperatureServiceUuid).Timeout(TimeSpan.FromSeconds(10));
                Log.Debug($"{nameof(Blue2Driver)} _probeEventOb create, looking for temperature characteristic");

                // Notifications on a characteristic kept from an earlier setup are turned off
                // before it is fetched and enabled again.
                if (_asciiTempChar != null)
                {
                    await _asciiTempChar.DisableNotifications();
                }

                var asciiTemp = await service.GetKnownCharacteristics(Guid.Parse(ASCII_TEMP_CHARACTERISTIC_UUID));
                _asciiTempChar = asciiTemp;
                await _asciiTempChar.EnableNotifications(true);
                Log.Debug($"{nameof(Blue2Driver)} _probeEventOb create, enabled notification");
                _temperatureWatcher = _asciiTempChar.WhenNotificationReceived().Subscribe(result =>
                {
                    string s = System.Text.Encoding.UTF7.GetString(result.Data, 0, result.Data.Length);
                    Log.Debug($"Read: {s} from device {result.Characteristic.Service.Device.Uuid}\n");

                    var data = CreateDataFromProbeText(s);

                    // ButtonPressed mirrors the trailing "S" capture flag parsed from the same
                    // text.
                    ob.OnNext(new ProbeEvent() { TemperatureProbeReadingData = data, ButtonPressed = data.CaptureRequested });
                });

                // Cleanup only disposes the notification subscription; notifications stay enabled
                // and _asciiTempChar is kept until Close.
                return () =>
                {
                    Log.Debug($"{nameof(Blue2Driver)} _probeEventOb cleanup");
                    if (_temperatureWatcher != null)
                    {
                        _temperatureWatcher.Dispose();
                    }
                };

            }).Do(_ => { }, e => _probeEventOb = null).Replay(1).RefCount();

            return _probeEventOb;
        }

        /// <summary>
        /// Sets the error, sleep and capture flags by substring tests, then parses the number
        /// before the degree sign; for example "72.5°F" gives (72.5 - 32) / 1.8 = 22.5 °C.
        /// </summary>
        private TemperatureProbeReadingData CreateDataFromProbeText(string probeText)
        {

            var data = new TemperatureProbeReadingData(TemperatureProbeReadingSource.Bluetooth2);

            data.LowError = probeText.Contains("Low");
            data.HighError = probeText.Contains("High");
            data.InLightSleep = probeText.Contains("Sleeping");
            // Ordinal culture-invariant test: a reading text ending in "S" marks a capture
            // request.
            data.CaptureRequested = probeText.EndsWith("S", StringComparison.InvariantCulture);

            // The temperature is parsed only when HasErrors is false; otherwise the data keeps
            // only its flags.
            if (!data.HasErrors)
            {
                var degreeInd = probeText.IndexOf(Convert.ToChar(176)); // Degree sign
                // A position greater than zero needs at least one character before the sign; a
                // missing or leading sign is treated as a calibration error.
                if (degreeInd > 0)
                {
                    // Inner spaces are removed, so "- 4.5" becomes "-4.5" before it is parsed with
                    // the invariant culture.
                    var tempNumber = probeText.Substring(0, degreeInd).Trim().Replace(" ", "");
                    if (float.TryParse(tempNumber, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float temp))
                    {
                        // Only a "C" right after the degree sign counts as Celsius; any other
                        // letter is converted as Fahrenheit.
                        if (probeText.Substring(degreeInd + 1, 1) == "C")
                        {
                            data.TemperatureInCelsius = temp;
                        }
                        else
                        {
                            data.TemperatureInCelsius = (temp - 32) / 1.8f;
                        }
                    }
                    else
                    {
                        // Text before the sign that is not a number sets CalibrationError and
                        // leaves TemperatureInCelsius unset.
                        data.CalibrationError = true;
                    }
                }
                else
                {
                    data.CalibrationError = true;
                }
            }

            return data;
        }
    }
}
