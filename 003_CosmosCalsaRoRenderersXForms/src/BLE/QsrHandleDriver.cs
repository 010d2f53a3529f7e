using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    /// <summary>
    /// The QSR handle: one handle that takes a temperature probe or an oil-quality probe, so the
    /// temperature and the oil managers both use it.
    /// Its measurement characteristic notifies 9 bytes:
    /// byte[0..3] = float temperature in C, byte[4..7] = float TPM in %, both little-endian, and
    /// 0xFFFFFFFF where the fitted probe has no such value (a sensor error for the temperature);
    /// byte[8] = flags, bit 0 the handle's button, bit 1 the handle says the value is stable.
    /// </summary>
    public class QsrHandleDriver : BaseBleProbeDriver
    {
        static string QSR_SERVICE_UUID = "51535248-414E-444C-4500-000000000000";
        static string MEASUREMENT_CHARACTERISTIC_UUID = "51535248-414E-444C-4500-000000000001"; // N
        static Guid QsrServiceUuid = new Guid(QSR_SERVICE_UUID);

        IDisposable _measurementWatcher;
        IGattCharacteristic _measurementChar;
        IObservable<ProbeEvent> _probeEventOb;

        internal QsrHandleDriver(IDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Binding works only when the handle offers its measurement service; the battery and
        /// device information services are read when present.
        /// </summary>
        public override async Task<bool> BindTo(IDevice device, bool useFahrenheit, TimeSpan suggestedTimeout)
        {
            Log.Debug($"QsrHandleDriver BindTo {device.Uuid}");
            _useFahrenheit = false;

            var batteryService = await device.GetKnownService(GuidExtension.UuidFromPartial(Convert.ToInt32(BATTERY_SERVICE_UUID, 16))).Timeout(suggestedTimeout);
            if (batteryService != null)
            {
                await OnBatteryServiceDiscovered(batteryService);
            }

            var deviceInfoService = await device.GetKnownService(GuidExtension.UuidFromPartial(Convert.ToInt32(DEVICE_INFORMATION_SERVICE_UUID, 16))).Timeout(suggestedTimeout);
            if (deviceInfoService != null)
            {
                await OnDeviceInfoServiceDiscovered(deviceInfoService);
            }

            return await device.GetKnownService(QsrServiceUuid).Timeout(suggestedTimeout) != null;
        }

        public override async Task Close()
        {
            try
            {
                if (_measurementChar != null)
                {
                    await _measurementChar.DisableNotifications();
                }
            }
            catch (BleException e)
            {
                Log.Error("Close error: " + e.Message);
            }

            _measurementChar = null;
            _measurementWatcher?.Dispose();
            _measurementWatcher = null;
            _probeEventOb = null;

            if (_device != null)
            {
                _device.CancelConnection();
                await _device.WhenDisconnected().Take(1);
                _device = null;
            }
        }

        public override IObservable<ProbeEvent> StartReading()
        {
            if (_device == null)
            {
                return Observable.Throw<ProbeEvent>(new Exception("QsrHandleDriver _device is null in StartReading()"));
            }

            Log.Debug($"QsrHandleDriver {_device.Uuid} StartReading");

            // Shared like the other drivers' streams: late subscribers get the last event.
            _probeEventOb = _probeEventOb ?? Observable.Create<ProbeEvent>(async ob =>
            {
                var service = await _device.GetKnownService(QsrServiceUuid).Timeout(TimeSpan.FromSeconds(10));

                if (_measurementChar != null)
                {
                    await _measurementChar.DisableNotifications();
                }

                _measurementChar = await service.GetKnownCharacteristics(new Guid(MEASUREMENT_CHARACTERISTIC_UUID));
                await _measurementChar.EnableNotifications();
                _measurementWatcher = _measurementChar.WhenNotificationReceived().Subscribe(result =>
                {
                    var probeEvent = CreateEventFromProbeData(result.Data);
                    if (probeEvent != null)
                    {
                        ob.OnNext(probeEvent);
                    }
                });

                return () =>
                {
                    Log.Debug("QsrHandleDriver _probeEventOb cleanup");
                    _measurementWatcher?.Dispose();
                };
            })
            .Do(_ => { }, e => _probeEventOb = null)
            .Replay(1)
            .RefCount();

            return _probeEventOb;
        }

        /// <summary>
        /// Packets of any length other than 9 bytes are dropped.
        /// </summary>
        private ProbeEvent CreateEventFromProbeData(byte[] data)
        {
            if (data.Length != 9)
            {
                return null;
            }

            var buttonPressed = (data[8] & 0x1) != 0;
            var stable = (data[8] & 0x2) != 0;
            var probeEvent = new ProbeEvent { ButtonPressed = buttonPressed };

            probeEvent.TemperatureProbeReadingData = new TemperatureProbeReadingData(TemperatureProbeReadingSource.Blue)
            {
                CaptureRequested = buttonPressed,
                ProbeSaysItIsStable = stable
            };
            if (BitConverter.ToUInt32(data, 0) == 0xFFFFFFFF)
            {
                probeEvent.TemperatureProbeReadingData.ThermocoupleMissing = true;
            }
            else
            {
                probeEvent.TemperatureProbeReadingData.TemperatureInCelsius = BitConverter.ToSingle(data, 0);
            }

            if (BitConverter.ToUInt32(data, 4) != 0xFFFFFFFF)
            {
                probeEvent.OilQualityReadingData = new OilQualityProbeReadingData
                {
                    OilTpm = BitConverter.ToSingle(data, 4),
                    CaptureRequested = buttonPressed,
                    ProbeSaysItIsStable = stable
                };
            }

            return probeEvent;
        }
    }
}
