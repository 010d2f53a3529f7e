/*
 * Drives one model of Bluetooth LE temperature probe on top of BaseBleProbeDriver, using the GATT
 * services and characteristics named by the UUID constants below. A caller binds first with
 * BindTo, which reads battery and device information and pushes the config-service settings.
 * StartReading then exposes temperature notifications as a shared observable of ProbeEvent,
 * AppDidCapture resets the probe's sleep timer, and Close tears notifications down and
 * disconnects. The fields _temperatureChar, _temperatureWatcher and _probeEventOb are shared
 * between StartReading and Close, which clears them so a later StartReading builds a fresh
 * pipeline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.SmartCore;
using MvvmCross;
using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    public class Blue2DxxDriver : BaseBleProbeDriver
    {
        static string TEMPERATURE_SERVICE_UUID = "6435908B-982E-4761-9EAA-BBB072119496";
        static string TEMP_CHARACTERISTIC_UUID = "6435952A-982E-4761-9EAA-BBB072119496";

        static string CONFIG_SERVICE_UUID = "64354DDF-982E-4761-9EAA-BBB072119496";
        static string MEAS_TIMING_CHARACTERISTIC_UUID = "6435FA3E-982E-4761-9EAA-BBB072119496";
        static string AUTO_SLEEP_INTERVAL_CHARACTERISTIC_UUID = "6435D55B-982E-4761-9EAA-BBB072119496";
        static string RESET_SLEEP_TIMER_CHARACTERISTIC_UUID = "64352455-982E-4761-9EAA-BBB072119496";
        static string DISCONNECT_CHARACTERISTIC_UUID = "64353D6C-982E-4761-9EAA-BBB072119496";

        /// <summary>
        /// Parsed once because StartReading looks the temperature service up each time its pipeline
        /// is created, while the other UUID strings are parsed at each use.
        /// </summary>
        static Guid TemperatureServiceUuid = new Guid(TEMPERATURE_SERVICE_UUID);

        /// <summary>
        /// Subscription to temperature notifications, disposed by the pipeline's cleanup and by
        /// Close.
        /// </summary>
        IDisposable _temperatureWatcher;
        IGattCharacteristic _temperatureChar;
        /// <summary>
        /// Cached shared reading stream; null means StartReading must build a new one. Cleared when
        /// the stream errors and in Close.
        /// </summary>
        IObservable<ProbeEvent> _probeEventOb;

        internal Blue2DxxDriver(IDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Looks up the battery, device-information and config services one after another, each
        /// bounded by the same suggestedTimeout, and runs the matching handler for each one found.
        /// A service that comes back null is skipped and the method still returns true; only an
        /// exception returns false.
        /// </summary>
        public override async Task<bool> BindTo(IDevice device, bool useFahrenheit, TimeSpan suggestedTimeout)
        {
            Log.Debug($"Blue2DxxDriver BindTo {device.Uuid}");

            _useFahrenheit = false;

            // The standard 16-bit service IDs are held as hex strings, parsed in base 16 and
            // widened to full UUIDs.
            var batteryUuid = Convert.ToInt32(BATTERY_SERVICE_UUID, 16).UuidFromPartial();
            var deviceInfoUuid = Convert.ToInt32(DEVICE_INFORMATION_SERVICE_UUID, 16).UuidFromPartial();
            IGattService batteryService = null;
            IGattService deviceInfoService = null;
            IGattService configService = null;
            var timeout = suggestedTimeout;
            try
            {
                // get device info
                batteryService = await device.GetKnownService(batteryUuid).Timeout(timeout);
                if (batteryService != null) await OnBatteryServiceDiscovered(batteryService);

                deviceInfoService = await device.GetKnownService(deviceInfoUuid).Timeout(timeout);
                if (deviceInfoService != null) await OnDeviceInfoServiceDiscovered(deviceInfoService);

                // find config service
                configService = await device.GetKnownService(new Guid(CONFIG_SERVICE_UUID)).Timeout(timeout);
                if (configService != null) await OnConfigServiceDiscovered(configService);
            }
            catch (TimeoutException te)
            {
                // Rx Timeout raises TimeoutException when a lookup runs past the timeout, so the
                // remaining lookups are never attempted; for example a timeout on the device-info
                // lookup reports GotBattery true and the other two false.
                Log.Warning("BindTo Timeout: " + te.Message);
                Mvx.IoCProvider.Resolve<ITracker>().Track("BleBindToTimeout", new Dictionary<string, string>
                {
                    { "DeviceId", device.Uuid.ToString() },
                    { "Name", device.Name },
                    { "Msg", te.Message },
                    { "GotBattery", batteryService != null ? "true" : "false" },
                    { "GotDeviceInfo", deviceInfoService != null ? "true" : "false" },
                    { "GotConfigService", configService != null ? "true" : "false" }			    
                });
                return false;
            }
            catch (Exception e)
            {
                // Covers every other failure, including exceptions thrown by the discovery
                // handlers, such as an empty characteristic value read in
                // OnConfigServiceDiscovered.
                Log.Error("BindTo error: " + e.Message);
                Mvx.IoCProvider.Resolve<ITracker>().Track("BleBindToException", new Dictionary<string, string>
                {
                    { "DeviceId", device.Uuid.ToString() },
                    { "Name", device.Name },
                    { "Msg", e.Message },
                    { "GotBattery", batteryService != null ? "true" : "false" },
                    { "GotDeviceInfo", deviceInfoService != null ? "true" : "false" },
                    { "GotConfigService", configService != null ? "true" : "false" }
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// Order matters: notifications are disabled before the watcher is disposed, and the
        /// disconnect command is written before the connection is cancelled, since that write needs
        /// a live link.
        /// </summary>
        public async override Task Close()
        {
            if (_temperatureChar != null)
            {
                try
                {
                    await _temperatureChar?.DisableNotifications();
                }
                catch (BleException e)
                {
                    // A failure to disable notifications is logged and does not stop the rest of
                    // the teardown.
                    Log.Error("Close error: " + e.Message);
                }
                _temperatureChar = null;
            }
            if (_temperatureWatcher != null)
            {
                _temperatureWatcher.Dispose();
                _temperatureWatcher = null;
            }
            // Dropping the cached stream makes the next StartReading build a new pipeline instead
            // of replaying the old one.
            _probeEventOb = null;
            if (_device != null)
            {
                if (_device.IsConnected())
                {
                    try
                    {
                        // Writing 0x01 to the disconnect characteristic asks the probe to end the
                        // link; failures are only printed because the connection is cancelled next
                        // anyway.
                        await _device?.WriteCharacteristic(
                            new Guid(CONFIG_SERVICE_UUID),
                            new Guid(DISCONNECT_CHARACTERISTIC_UUID),
                            new byte[] { 0x01 }
                        );
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
                _device.CancelConnection();
                // Waits for the first disconnect signal, so callers awaiting Close resume only
                // after the link is down.
                await _device.WhenDisconnected().Take(1);
                _device = null;
            }
        }

        /// <summary>
        /// Writes 0x01 to the reset-sleep-timer characteristic after the app captures a reading;
        /// any failure is printed and swallowed, so the capture itself never fails because of it.
        /// </summary>
        public async override Task AppDidCapture()
        {
            try
            {
                await _device?.WriteCharacteristic(
                    new Guid(CONFIG_SERVICE_UUID),
                    new Guid(RESET_SLEEP_TIMER_CHARACTERISTIC_UUID),
                    new byte[] { 0x01 }
                );
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Brings two config characteristics to fixed values, writing only when the current value
        /// differs. Only the first byte of each value is used, so an empty value throws and BindTo
        /// reports it as an exception.
        /// </summary>
        private async Task OnConfigServiceDiscovered(IGattService service)
        {
            byte measTimingData;
            byte autoOffData;
            var guids = new Guid[1] { Guid.Parse(MEAS_TIMING_CHARACTERISTIC_UUID) };
            var charac = await service.GetKnownCharacteristics(guids);

            // Meas Timing
            var measTimingChar = await charac.Read();
            Log.Debug($"Read measurement timing");
            measTimingData = measTimingChar.Data[0];
            Log.Debug($"Measurement timing: {measTimingData}");
            // Measurement timing is forced to 0x01.
            if (measTimingData != 0x01)
            {
                await charac.Write(new byte[] { 0x01 });
            }

            // Auto Off
            guids = new Guid[1] { Guid.Parse(AUTO_SLEEP_INTERVAL_CHARACTERISTIC_UUID) };
            charac = await service.GetKnownCharacteristics(guids);
            var autoOffChar = await charac.Read();
            Log.Debug($"Read auto-off");
            autoOffData = autoOffChar.Data[0];
            Log.Debug($"Auto Off: {autoOffData} mins");
            // The auto-sleep byte is logged as minutes; a probe reporting 15 is rewritten to 20,
            // while one already at 20 gets no write.
            var autoOff = 20;
            if (autoOffData != autoOff)
            {
                // update to autoOff
                await charac.Write(new byte[] { (byte)autoOff });
            }
        }

        /// <summary>
        /// Returns an error observable rather than throwing when no device is bound, so callers
        /// receive the failure through OnError.
        /// </summary>
        public override IObservable<ProbeEvent> StartReading()
        {
            if (_device == null)
            {
                return Observable.Throw<ProbeEvent>(new Exception("Blue2DxxDriver _device is null in StartReading()"));
            }
            Log.Debug($"BlueDxxDriver {_device.Uuid} StartReading");

            if (_probeEventOb != null)
            {
                Log.Debug($"BlueDxxDriver {_device.Uuid} _probeEventOb already exists");
            }
            // Reuses the existing stream when there is one. The Do clears the cache on error so
            // the next call retries from scratch, Replay(1) hands each late subscriber the latest
            // event, and RefCount runs the setup below on the first subscription and its cleanup
            // when the last subscriber leaves.
            _probeEventOb = _probeEventOb ?? Observable.Create<ProbeEvent>(async ob =>
            {
                Log.Debug($"Blue2DxxDriver {_device.Uuid} _probeEventOb create, looking for temperature service");
                // If the service is not found within 10 seconds, the exception ends the stream
                // with OnError, which clears the cached stream.
                var service = await _device.GetKnownService(TemperatureServiceUuid)
                        .Timeout(TimeSpan.FromSeconds(10));

                Action<CharacteristicGattResult> onGotTempCharValue = result =>
                {
                    // Notifications of any other length are ignored, as are frames that
                    // CreateDataFromProbeData returns null for.
                    if (result.Data.Length == 6)
                    {
                        Log.Debug($"Read: from device {result.Characteristic.Service.Device.Uuid}\n");
                        var readingData = this.CreateDataFromProbeData(result.Data);
                        if (readingData != null)
                        {
                            var probeEvent = new ProbeEvent
                            {
                                TemperatureProbeReadingData = readingData,
                                ButtonPressed = readingData.CaptureRequested
                            };
                            ob.OnNext(probeEvent);
                        }
                    }
                };

                Log.Debug("Blue2DxxDriver _probeEventOb create, looking for temperature characteristic");
                // ensure notifications are disabled before setting up watch
                if (_temperatureChar != null)
                {
                    await _temperatureChar.DisableNotifications();
                }
                // Replaces any characteristic from an earlier pipeline; the subscription made
                // below is the one that Close and the cleanup dispose.
                _temperatureChar = await service.GetKnownCharacteristics(new Guid(TEMP_CHARACTERISTIC_UUID));
                await _temperatureChar.EnableNotifications();
                _temperatureWatcher = _temperatureChar
                    .WhenNotificationReceived()
                    .Subscribe(onGotTempCharValue);

                return () =>
                {
                    Log.Debug("Blue2DxxDriver _probeEventOb cleanup");
                    if (_temperatureWatcher != null)
                    {
                        _temperatureWatcher.Dispose();
                    }
                };
            })
            .Do(_ => { }, e => _probeEventOb = null)
            .Replay(1)
            .RefCount();

            return _probeEventOb;
        }

        /// <summary>
        /// Decodes a 6-byte frame: bytes 0-3 are a single-precision float taken as Celsius, byte 4
        /// holds the source and capture-button bits, and byte 5 holds error flags. Any other length
        /// returns null.
        /// </summary>
        protected virtual TemperatureProbeReadingData CreateDataFromProbeData(byte[] tempCharData)
        {
            if (tempCharData.Length != 6)
            {
                return null;
            }

            var data = new TemperatureProbeReadingData(TemperatureProbeReadingSource.Unknown);
            var errorData = tempCharData[5];
            // Each bit maps to one flag; for example 0x05 sets ThermocoupleMissing and HighError,
            // while 0x00 leaves every flag at its default.
            if (errorData != 0x0)
            {
                Log.Debug($"Error byte {errorData}");
                data.ThermocoupleMissing = (errorData & 0x1) != 0x0;
                data.LowError = (errorData & 0x2) != 0x0;
                data.HighError = (errorData & 0x4) != 0x0;
                data.InLightSleep = (errorData & 0x8) != 0x0;
                data.BatteryError = (errorData & 0x10) != 0x0;
                data.CalibrationError = (errorData & 0x20) != 0x0;
            }

            // BitConverter reads the four bytes in the platform's byte order.
            var temp = BitConverter.ToSingle(tempCharData, 0);
            var metadata = tempCharData[4];
            var captureBtn = (metadata & 0x4) != 0x0;
            // Bit 0 selects the source and bit 2 the capture request; for example metadata 0x05
            // gives Bluetooth with a capture requested, and 0x00 gives Jack with none.
            data.Source = (metadata & 0x1) != 0x0 ? TemperatureProbeReadingSource.Bluetooth : TemperatureProbeReadingSource.Jack;
            // The missing-thermocouple flag is kept only for jack readings and is cleared for
            // Bluetooth-sourced ones.
            if (data.Source != TemperatureProbeReadingSource.Jack && data.ThermocoupleMissing)
            {
                data.ThermocoupleMissing = false;
            }
            data.CaptureRequested = captureBtn;
            data.TemperatureInCelsius = temp;
            return data;
        }
    }
}
