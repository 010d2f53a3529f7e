/*
 * Drives a Bluetooth LE temperature probe. BindTo looks up the battery, device information and
 * probe services, and rewrites the probe's settings record when it differs from fixed values.
 * StartReading turns notifications from the sensor and command characteristics into one shared
 * stream of ProbeEvent values. Close turns notifications off and disconnects. The device handle,
 * the two characteristics and the cached stream are fields these methods share, so StartReading
 * needs the device passed to the constructor, and Close clears all of them so that a later
 * StartReading builds a new stream.
 */
#region

using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Plugin.BluetoothLE;
using Cosmos.CalsaRo.Renderers.SmartCore;

#endregion

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    /// <summary>
    /// https://github.com/thermoworks/etibluetherm-sdk
    /// communication bytes for client
    /// 2 = CMD_REQUEST_MEASUREMENT, request a new temperature measurement
    /// 255 = CMD_REQUEST_SHUTDOWN, request the instrument to shut down.
    /// notification - byte[0]:  0=alarm off, 1=alarm on. byte[1]:  alarm setting type. 0=low, 1=high. byte[2]:  the alarm temperature setpoint, in degrees C.
    /// </summary>
    public class ThermapenDriver : BaseBleProbeDriver
    {
        private static string BLUETHERM_SERVICE_UUID = "45544942-4C55-4554-4845-524DB87AD700";

        private static string SENSOR1_READING_CHARACTERISTIC_UUID =
            "45544942-4C55-4554-4845-524DB87AD701"; // byte[0]+(byte[1]<<8)+(byte[2]<<16)+(byte[3]<<24)=float in C, 0xFFFFFFFF: sensor1 error

        private static string COMMAND_CHARACTERISTIC_UUID = "45544942-4C55-4554-4845-524DB87AD705";

        private static string INSTRUMENT_SETTINGS_CHARACTERISTIC_UUID =
            "45544942-4C55-4554-4845-524DB87AD709";

        /// <summary>
        /// Parsed once from the string above and reused by BindTo and every stream StartReading
        /// builds, so the service lookups in both always agree.
        /// </summary>
        private static Guid BluethermServiceUuid = new Guid(BLUETHERM_SERVICE_UUID);

        /// <summary>
        /// Subscriptions to sensor and command notifications; disposing them in the stream cleanup
        /// stops events for the current stream.
        /// </summary>
        private IDisposable _temperatureWatcher;
        private IDisposable _commandWatcher;

        private IGattCharacteristic _sensor1Char;
        private IGattCharacteristic _commandChar;

        /// <summary>
        /// Cached shared stream. StartReading returns it while it is non-null; Close or a stream
        /// error resets it to null so the next call builds a new one.
        /// </summary>
        private IObservable<ProbeEvent> _probeEventOb;

        /// <summary>
        /// Only the constructor assigns _device; BindTo works on its own device argument and never
        /// stores it, so StartReading depends on this value.
        /// </summary>
        internal ThermapenDriver(IDevice device)
        {
            _device = device;
        }


        /// <summary>
        /// Each service lookup uses a fixed five second timeout rather than suggestedTimeout, and a
        /// timeout propagates as an exception from the await. If the method returns without
        /// throwing, the result is always true.
        /// </summary>
        public override async Task<bool> BindTo(IDevice device, bool useFahrenheit, TimeSpan suggestedTimeout)
        {
            Log.Debug($"ThermapenDriver BindTo {device.Uuid}");
            // we don't really know unless we look into the settings characteristic, but
            // even that wont always be true as eti thermometers start off reading F then user can
            // toggle C and/or F on device from some unknown base state. arg
            _useFahrenheit = false;
            // The base class holds these service ids as hex strings; they are parsed base 16 and
            // expanded into full Guids.
            Guid BATTERY_SERVICE = GuidExtension.UuidFromPartial(Convert.ToInt32(BATTERY_SERVICE_UUID, 16));
            Guid DEVICE_INFORMATION_SERVICE =
                GuidExtension.UuidFromPartial(Convert.ToInt32(DEVICE_INFORMATION_SERVICE_UUID, 16));
            TimeSpan TIMEOUT = TimeSpan.FromSeconds(5);

            var batteryService = await device.GetKnownService(BATTERY_SERVICE).Timeout(TIMEOUT);
            if (batteryService != null)
            {
                await OnBatteryServiceDiscovered(batteryService);
            }

            var deviceInfoService = await device.GetKnownService(DEVICE_INFORMATION_SERVICE).Timeout(TIMEOUT);
            if (deviceInfoService != null)
            {
                await OnDeviceInfoServiceDiscovered(deviceInfoService);
            }

            // Looked up last, after the battery and info handlers. Its handler reads
            // _useFahrenheit, which was forced to false above, so the probe's scale byte is
            // written back as Celsius.
            var service = await device.GetKnownService(BluethermServiceUuid).Timeout(TIMEOUT);
            if (service != null)
            {
                await OnThermapenServiceDiscovered(service);
            }

            return true;
        }

        /// <summary>
        /// Leaves the driver with no device, so a StartReading afterward returns a failing stream
        /// until a new driver is made.
        /// </summary>
        public override async Task Close()
        {
            try
            {
                // Each characteristic gets its own try block, so a BleException on the sensor does
                // not stop notifications on the command characteristic from being disabled.
                if (_sensor1Char != null)
                {
                    await _sensor1Char.DisableNotifications();
                }
            }
            catch (BleException e)
            {
                Log.Error("Close error: " + e.Message);
            }

            try
            {
                if (_commandChar != null)
                {
                    await _commandChar.DisableNotifications();
                }
            }
            catch (BleException e)
            {
                Log.Error("Close error: " + e.Message);
            }

            // Clearing the cached stream makes the next StartReading build fresh subscriptions
            // instead of returning a stream tied to characteristics that are gone.
            _sensor1Char = null;
            _commandChar = null;
            _probeEventOb = null;

            if (_device != null)
            {
                _device.CancelConnection();
                // Waits for the first disconnect notification, so the method does not finish
                // before the link is actually down.
                await _device.WhenDisconnected().Take(1);
                _device = null;
            }
        }

        /// <summary>
        /// Reads the settings record, changes bytes that differ from the wanted values, and writes
        /// the record back only when something changed. Each 16-bit field is little-endian: for
        /// example bytes 30,0 give 30 + 0*256 = 30.
        /// </summary>
        private async Task OnThermapenServiceDiscovered(IGattService service)
        {
            var characteristic = await service.GetKnownCharacteristics(Guid.Parse(INSTRUMENT_SETTINGS_CHARACTERISTIC_UUID));
            var result = await characteristic.Read();
            var has_changed = false;
            var value = result.Data;
            {
                var temperature_scale = value[0];
                // Byte 0 holds the scale, 0 or 1. Other values are left alone.
                if (!_useFahrenheit && temperature_scale == 1)
                {
                    value[0] = 0;
                    has_changed = true;
                }
                else if (_useFahrenheit && temperature_scale == 0)
                {
                    value[0] = 1;
                    has_changed = true;
                }

                // A stored delay of bytes 5,0 (5) becomes bytes 1,0, which encode 1.
                int response_delay = value[1] + value[2] * 256;
                if (response_delay != 1)
                {
                    value[1] = 1;
                    value[2] = 0;
                    has_changed = true;
                }

                // For example bytes 10,0 give 10, so both bytes are rewritten to 20,0.
                int audible_alarm_duration = value[3] + value[4] * 256;
                if (audible_alarm_duration != 20)
                { // alarm audible is set to 20s
                    value[3] = 20;
                    value[4] = 0;
                    has_changed = true;
                }
            }
            if (has_changed)
            {
                await characteristic.Write(value);
            }
        }

        /// <summary>
        /// Repeated calls return the same cached stream. Replay(1) with RefCount means the BLE
        /// setup runs when the first subscriber arrives, later subscribers get the last event at
        /// once, and the cleanup runs when the last one leaves.
        /// </summary>
        public override IObservable<ProbeEvent> StartReading()
        {
            // Returns a stream that fails on subscription instead of throwing here.
            if (_device == null)
            {
                return Observable.Throw<ProbeEvent>(new Exception("Thermapen _device is null in StartReading()"));
            }
            Log.Debug($"ThermapenDriver {_device.Uuid} StartReading");
            if (_probeEventOb != null)
            {
                Log.Debug($"ThermapenDriver {_device.Uuid} _probeEventOb already exists");
            }
            // The Do step clears the cache on any error, so a failed setup or lookup is retried on
            // the next StartReading rather than replayed.
            _probeEventOb = _probeEventOb ?? Observable.Create<ProbeEvent>(async ob =>
            {
                    Log.Debug($"ThermapenDriver {_device.Uuid} _probeEventOb create, looking for bluethermService");
                    var service = await _device.GetKnownService(BluethermServiceUuid).Timeout(TimeSpan.FromSeconds(5));

                    // Disables notifications on a characteristic left from an earlier stream
                    // before it is replaced.
                    if (_sensor1Char != null)
                    {
                        await _sensor1Char.DisableNotifications();
                    }
                    _sensor1Char = await service.GetKnownCharacteristics(Guid.Parse(SENSOR1_READING_CHARACTERISTIC_UUID));
                    await _sensor1Char.EnableNotifications(false);
                    _temperatureWatcher = _sensor1Char
                        .WhenNotificationReceived()
                        .Subscribe(result =>
                        {
                            var thermapenTempData = new TemperatureProbeReadingData(TemperatureProbeReadingSource.Thermapen);
                            byte[] value = result.Data;
                            // An all-ones word is the sensor error marker. It yields an event with
                            // ThermocoupleMissing set and no temperature.
                            if (BitConverter.ToUInt32(value, 0) == 0xFFFFFFFF)
                            {
                                Log.Debug("Sensor1 error!");
                                thermapenTempData.ThermocoupleMissing = true;
                                ob.OnNext(new ProbeEvent { TemperatureProbeReadingData = thermapenTempData });
                                return;
                            }
                            // Reads the four bytes as a float using the platform byte order. On a
                            // little-endian device, bytes 00 00 C8 41 give 25.0 degrees Celsius.
                            var temperature = BitConverter.ToSingle(value, 0);

                            Log.Debug(
                                $"Read: {temperature} from device {result.Characteristic.Service.Device.Uuid}\n");
                            thermapenTempData.TemperatureInCelsius = temperature;
                            // since we are reading param in C, always show temp w/ C unit
                            ob.OnNext(new ProbeEvent { ButtonPressed = true, TemperatureProbeReadingData = thermapenTempData });
                        });

                    // Same replacement step as for the sensor characteristic above.
                    if (_commandChar != null)
                    {
                        await _commandChar.DisableNotifications();
                    }
                    _commandChar = await service.GetKnownCharacteristics(Guid.Parse(COMMAND_CHARACTERISTIC_UUID));
                    await _commandChar.EnableNotifications(false);
                    _commandWatcher = _commandChar
                        .WhenNotificationReceived()
                        .Subscribe(result =>
                        {
                            // Only a first byte of 1 raises an event. It carries CaptureRequested
                            // and ButtonPressed.
                            if (result.Data[0] == 1)
                            {
                                // Button was pressed on the object we're bound to
                                var captureRequestedTempData = new TemperatureProbeReadingData(TemperatureProbeReadingSource.Thermapen)
                                {
                                    CaptureRequested = true
                                };
                                ob.OnNext(new ProbeEvent { ButtonPressed = true, TemperatureProbeReadingData = captureRequestedTempData });
                            }
                        });

                    // Runs when RefCount drops to zero. It disposes the watchers but leaves
                    // notifications enabled and keeps the cached stream.
                    return () =>
                    {
                        Log.Debug("ThermaPen _probeEventOb cleanup");
                        _temperatureWatcher.Dispose();
                        _commandWatcher.Dispose();
                    };
            }).Do(_ => { }, e => _probeEventOb = null).Replay(1).RefCount();

            return _probeEventOb;
        }

        /// <summary>
        /// Pushes events into the given observer instead of building a stream. It disposes any
        /// earlier watchers before subscribing through RegisterAndNotify, and it normalizes the
        /// settings the same way as the single-argument version.
        /// </summary>
        private async Task OnThermapenServiceDiscovered(IGattService service, IObserver<ProbeEvent> ob)
        {
            var instrumentCharacteristic = await service.GetKnownCharacteristics(Guid.Parse(INSTRUMENT_SETTINGS_CHARACTERISTIC_UUID));

            var result = await instrumentCharacteristic.Read();
            var has_changed = false;
            var value = result.Data;
            {
                const string TEMPERATURE_SCALE_CELSIUS = "temperature_scale_celcius";
                var temperature_scale = value[0];
                // The constant equals the first literal, so this branch applies whenever the
                // stored scale byte is 1, and the Fahrenheit branch below never matches.
                if (TEMPERATURE_SCALE_CELSIUS == "temperature_scale_celcius" && temperature_scale == 1)
                {
                    value[0] = 0;
                    has_changed = true;
                }
                else if (TEMPERATURE_SCALE_CELSIUS == "temperature_scale_fahrenheit" && temperature_scale == 0)
                {
                    value[0] = 1;
                    has_changed = true;
                }

                int response_delay = value[1] + value[2] * 256;
                if (response_delay != 1)
                {
                    value[1] = 1;
                    value[2] = 0;
                    has_changed = true;
                }

                int audible_alarm_duration = value[3] + value[4] * 256;
                if (audible_alarm_duration != 20)
                { // alarm audible is set to 20s
                    value[3] = 20;
                    value[4] = 0;
                    has_changed = true;
                }
            }
            if (has_changed)
            {
                await instrumentCharacteristic.Write(value);
            }

            var sensor1Characteristics = await service.GetKnownCharacteristics(Guid.Parse(SENSOR1_READING_CHARACTERISTIC_UUID));

            _temperatureWatcher?.Dispose();
            _temperatureWatcher = null;
            _temperatureWatcher = sensor1Characteristics
                .RegisterAndNotify()
                .Subscribe(notification =>
                {
                    byte[] data = notification.Data;
                    // Here a sensor error is only logged. No event reaches the observer.
                    if (BitConverter.ToUInt32(data, 0) == 0xFFFFFFFF)
                    {
                        Log.Debug("Sensor1 error!");
                        return;
                    }
                    var temperature = BitConverter.ToSingle(data, 0);

                    Log.Debug($"Got measurement: {temperature}\n");
                    // Unlike the stream in StartReading, these reading events leave ButtonPressed
                    // at its default.
                    ob.OnNext(new ProbeEvent
                    {
                        TemperatureProbeReadingData = new TemperatureProbeReadingData(TemperatureProbeReadingSource.Thermapen)
                        {
                            TemperatureInCelsius = temperature
                        }
                    });
                });

            var commandCharacteristics = await service.GetKnownCharacteristics(Guid.Parse(COMMAND_CHARACTERISTIC_UUID));

            _commandWatcher?.Dispose();
            _commandWatcher = null;
            _commandWatcher = commandCharacteristics
                .RegisterAndNotify()
                .Subscribe(notification =>
                {
                    // ButtonPressed copies CaptureRequested, which is true here.
                    if (notification.Data[0] == 1)
                    {
                        Log.Debug("Button pressed");
                        var captureRequestedTempData = new TemperatureProbeReadingData(TemperatureProbeReadingSource.Thermapen)
                        {
                            CaptureRequested = true
                        };
                        ob.OnNext(new ProbeEvent { TemperatureProbeReadingData = captureRequestedTempData, ButtonPressed = captureRequestedTempData.CaptureRequested });
                    }
                });
        }
    }
}
