using System;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    /// <summary>
    /// What every probe driver shares: the device it was created for, the standard battery and
    /// device information services that BindTo reads, and the logger.
    /// </summary>
    public abstract class BaseBleProbeDriver : IProbeDriver
    {
        // Bluetooth assigned numbers as short hex ids, expanded by UuidFromPartial after they are
        // parsed in base 16.
        protected static string BATTERY_SERVICE_UUID = "0x180f";
        protected static string BATTERY_LEVEL_CHARACTERISTIC_UUID = "0x2a19";
        protected static string DEVICE_INFORMATION_SERVICE_UUID = "0x180a";
        protected static string SERIAL_NUMBER_CHARACTERISTIC_UUID = "0x2a25";
        protected static string FIRMWARE_REVISION_CHARACTERISTIC_UUID = "0x2a26";
        protected static string SOFTWARE_REVISION_CHARACTERISTIC_UUID = "0x2a28";

        protected IDevice _device;
        protected bool _useFahrenheit;

        protected ILogger Log { get; } = ServiceLocator.Current.GetInstance<ILogger>();

        /// <summary>
        /// Percent, as read from the battery service during BindTo; 0 until then.
        /// </summary>
        public int BatteryLevel { get; protected set; }
        public string SerialNumber { get; protected set; }
        public string FirmwareVersion { get; protected set; }
        public string SoftwareVersion { get; protected set; }
        public string DeviceName => _device?.Name;
        public Guid? DeviceId => _device?.Uuid;
        public bool HasDevice => _device != null;
        public bool IsConnected => _device?.IsConnected() ?? false;
        public bool WillAutoReconnect { get; set; }

        public abstract Task<bool> BindTo(IDevice device, bool useFahrenheit, TimeSpan suggestedTimeout);
        public abstract IObservable<ProbeEvent> StartReading();
        public abstract Task Close();

        /// <summary>
        /// Tells the probe the app took a reading; probes with nothing to do leave this as it is.
        /// </summary>
        public virtual Task AppDidCapture()
        {
            return Task.CompletedTask;
        }

        protected virtual async Task OnBatteryServiceDiscovered(IGattService service)
        {
            var levelChar = await service.GetKnownCharacteristics(GuidExtension.UuidFromPartial(Convert.ToInt32(BATTERY_LEVEL_CHARACTERISTIC_UUID, 16)));
            var result = await levelChar.Read();
            BatteryLevel = result.Data[0];
            Log.Debug($"Read battery level: {BatteryLevel}%");
        }

        protected virtual async Task OnDeviceInfoServiceDiscovered(IGattService service)
        {
            SerialNumber = await ReadText(service, SERIAL_NUMBER_CHARACTERISTIC_UUID);
            FirmwareVersion = await ReadText(service, FIRMWARE_REVISION_CHARACTERISTIC_UUID);
            Log.Debug($"Read device info: serial {SerialNumber}, fw {FirmwareVersion}");
        }

        /// <summary>
        /// Device information fields are optional, so a probe without this one gives null.
        /// </summary>
        private async Task<string> ReadText(IGattService service, string characteristicUuid)
        {
            try
            {
                var characteristic = await service.GetKnownCharacteristics(GuidExtension.UuidFromPartial(Convert.ToInt32(characteristicUuid, 16)));
                var result = await characteristic.Read();
                return Encoding.UTF8.GetString(result.Data, 0, result.Data.Length);
            }
            catch (Exception ex)
            {
                Log.Debug($"No {characteristicUuid} in device information: {ex.Message}");
                return null;
            }
        }
    }
}
