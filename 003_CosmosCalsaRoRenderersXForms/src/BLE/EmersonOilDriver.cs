/*
 * Talks to an oil tester over BLE. BindTo reads the software revision from the device information
 * service, and StartReading turns notifications from the measurement characteristic into
 * ProbeEvent values. Each notification is first filtered by its leading station byte, then decoded
 * into a temperature and an oil TPM value, each a big-endian 16-bit number in tenths. The reading
 * stream is built once and shared between subscribers, and it is dropped after an error so that
 * the next StartReading builds a fresh one.
 */
using System;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    public class EmersonOilDriver : BaseBleProbeDriver
    {
        static string MEASURE_SERVICE_UUID = "0000fee0-0000-1000-8000-00805f9b34fb";
        /// <summary>
        /// Stored as a short hex id with a 0x prefix, which Convert.ToInt32 with base 16 accepts
        /// before the number is passed to GuidExtension.UuidFromPartial.
        /// </summary>
        protected static string MEASURE_CHARACTERISTIC_UUID = "0xfee1";
        static Guid MeasureServiceUuid = new Guid(MEASURE_SERVICE_UUID);
        /// <summary>
        /// The TPM reading is marked stable only when the temperature from the same notification is
        /// strictly above this value, in Celsius.
        /// </summary>
        static float MinimumOilTemperature = 40;

        /// <summary>
        /// Notifications whose first byte differs from this are ignored.
        /// </summary>
        byte _stationNumber = 1;
        IGattCharacteristic _sensor1Char;

        /// <summary>
        /// Subscription to the characteristic's notifications; it is disposed by the observable's
        /// cleanup when the last subscriber leaves.
        /// </summary>
        IDisposable _oilWatcher;
        
        IObservable<ProbeEvent> _probeEventOb;

        internal EmersonOilDriver(IDevice device)
        {
            _device = device;
        }

        protected override async Task OnDeviceInfoServiceDiscovered(IGattService service)
        {
            await base.OnDeviceInfoServiceDiscovered(service);

            var swRevisionCharUuid = GuidExtension.UuidFromPartial(
                Convert.ToInt32(
                    BaseBleProbeDriver.SOFTWARE_REVISION_CHARACTERISTIC_UUID, 16));

            var swRevisionChar =
                await service.GetKnownCharacteristics(new[] { swRevisionCharUuid });

            var raw = await swRevisionChar.Read();
            // The revision characteristic's bytes are decoded as UTF-8 text.
            SoftwareVersion = System.Text.Encoding.UTF8.GetString(raw.Data, 0, raw.Data.Length);
            this.Log.Debug($"Read software version: sw {SoftwareVersion}");
        }

        /// <summary>
        /// Lookups here use the device argument, while StartReading and Close keep using the
        /// _device given to the constructor. If the service does not arrive within 5 seconds, the
        /// Timeout error surfaces from the await. Otherwise the method returns true.
        /// </summary>
        public override async Task<bool> BindTo(IDevice device, bool useFahrenheit, TimeSpan suggestedTimeout)
        {
            // the device argument may be different from the old device we scanned or used to use
            this.Log.Debug($"EmersonOilDriver BindTo {device.Uuid}");
            var deviceInfoServiceUuid = GuidExtension.UuidFromPartial(Convert.ToInt32(BaseBleProbeDriver.DEVICE_INFORMATION_SERVICE_UUID, 16));
            var service = await device.GetKnownService(deviceInfoServiceUuid).Timeout(TimeSpan.FromSeconds(5));
            if (service != null)
            {
                await this.OnDeviceInfoServiceDiscovered(service);
            }

            return true;
        }

        public override Task Close()
        {
            _device.CancelConnection();
            return Task.CompletedTask;
        }

        public override IObservable<ProbeEvent> StartReading()
        {
            if (_device == null)
            {
                // The error is returned as an observable, so it reaches the subscriber rather than
                // being thrown by this call.
                return Observable.Throw<ProbeEvent>(new Exception("EmersonOil _device is null in StartReading()"));
            }

            Log.Debug($"EmersonOilDriver {_device.Uuid} StartReading");

            if (_probeEventOb == null)
            {
                // Replay(1).RefCount() runs this body on the first subscription and gives late
                // subscribers the most recent event. When the last subscriber leaves, the cleanup
                // runs, and a later subscription repeats the service lookup. The Do error handler
                // clears the cache, so a failed stream is not reused.
                _probeEventOb = Observable.Create<ProbeEvent>(async ob =>
                {
                    this.Log.Debug($"EmersonOilDriver {_device.Uuid} _probeEventOb create, looking for oil service");
                    var service = await _device.GetKnownService(MeasureServiceUuid).Timeout(TimeSpan.FromSeconds(5));

                    var measureCharUuid = GuidExtension.UuidFromPartial(Convert.ToInt32(MEASURE_CHARACTERISTIC_UUID, 16));

                    // for safety - boot the user out of anyone using this characteristics
                    if (_sensor1Char != null)
                    {
                        await _sensor1Char.DisableNotifications();
                    }

                    // Replaces the characteristic reference after any earlier one has had
                    // notifications disabled.
                    _sensor1Char = await service.GetKnownCharacteristics(new[] { measureCharUuid });

                    // turn on streaming
                    await _sensor1Char.EnableNotifications();

                    _oilWatcher = _sensor1Char.WhenNotificationReceived()
                        .Subscribe(result =>
                    {
                        var temperatureReading = new OilQualityProbeReadingData();

                        // Logs the raw bytes as two-digit hex; for example, the bytes 1, 3, 2 log
                        // as "01 03 02 ".
                        var achartvalue = result.Data;
                        var stringBuilder = new StringBuilder();
                        for (int i = 0; i < achartvalue.Length; i++)
                        {
                            byte aByte = achartvalue[i];
                            stringBuilder.Append($"{aByte:x2} ");
                        }
                        Log.Debug(stringBuilder.ToString());

                        float? emersonOilTplotTemp = null;
                        float? emersonOilTpm = null;
                        // An empty notification passes this check, but neither field is decoded
                        // from it, so an empty ProbeEvent is still emitted.
                        if (
                            result.Data.Length != 0 &&
                            result.Data[0] != _stationNumber)
                        {
                            // this is not our station number
                            return;
                        }

                        // Temperature block: marker bytes 03 02, then a big-endian value. For
                        // example, bytes 3-4 of 0x07 and 0xD5 give 2005, which becomes 200.5.
                        if (result.Data.Length >= 7 &&
                            result.Data[1] == 0x03 &&
                            result.Data[2] == 0x02)
                        {
                            var emersonOilTplot = result.Data[3] * 256 +
                                result.Data[4];

                            emersonOilTplotTemp = (float)emersonOilTplot;
                            emersonOilTplotTemp /= 10;
                        }

                        // TPM block: the same 03 02 marker at bytes 8-9, with the value at bytes
                        // 10-11. For example, 0x00 and 0xF0 give 240, which becomes 24.0.
                        if (result.Data.Length >= 14 &&
                            result.Data[8] == 0x03 &&
                            result.Data[9] == 0x02)
                        {
                            var emersonOilTplotTpm = result.Data[10] * 256 +
                                result.Data[11];

                            emersonOilTpm = (float)emersonOilTplotTpm;
                            emersonOilTpm /= 10;
                        }

                        var probeEvent = new ProbeEvent();
                        if (emersonOilTplotTemp.HasValue)
                        {
                            probeEvent.TemperatureProbeReadingData = new TemperatureProbeReadingData(TemperatureProbeReadingSource.Blue)
                            {
                                TemperatureInCelsius = emersonOilTplotTemp,
                            };
                        }

                        if (emersonOilTpm.HasValue)
                        {
                            // Stability also needs the temperature from the same notification. A
                            // reading of exactly 40.0, or a notification without a temperature,
                            // leaves it false.
                            probeEvent.OilQualityReadingData = new OilQualityProbeReadingData()
                            {
                                OilTpm = emersonOilTpm,
                                ProbeSaysItIsStable = emersonOilTplotTemp.HasValue
                                    && emersonOilTplotTemp > MinimumOilTemperature,
                            };
                        }

                        // An event is emitted even when neither block was found.
                        ob.OnNext(probeEvent);
                    });

                    return () =>
                    {
                        this.Log.Debug("EmersonOilDriver _probeEventOb cleanup");
                        _oilWatcher.Dispose();
                    };
                })
                .Do(_ => { }, e => _probeEventOb = null)
                .Replay(1)
                .RefCount();
            }

            // Later calls return the same cached stream until an error clears it.
            return _probeEventOb;
        }
    }
}
