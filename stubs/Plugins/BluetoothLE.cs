// Stand-in for Plugin.BluetoothLE (library not served here): the adapter, devices, GATT services and
// characteristics the probe managers and drivers use, over a simulated adapter (BleSimulation.cs)
// whose devices the launcher makes appear (CrossBleAdapter hooks).
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace Plugin.BluetoothLE
{
    public enum AdapterStatus
    {
        Unknown,
        Resetting,
        Unsupported,
        Unauthorized,
        PoweredOff,
        PoweredOn
    }

    /// <summary>
    /// This stub has no Disconnecting value, which the library's enum has.
    /// </summary>
    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected
    }

    /// <summary>
    /// Only LowLatency exists in this stub; the library's enum also has Background, LowPowered and
    /// Balanced.
    /// </summary>
    public enum BleScanType
    {
        LowLatency
    }

    /// <summary>
    /// Only the scan type exists here; the library's ScanConfig also takes service uuids to filter
    /// by.
    /// </summary>
    public class ScanConfig
    {
        public BleScanType ScanType { get; set; }
    }

    public class BleException : Exception
    {
        public BleException(string message) : base(message) { }
    }

    public interface IAdapter
    {
        AdapterStatus Status { get; }
        bool IsScanning { get; }
        IObservable<AdapterStatus> WhenStatusChanged();
        void SetAdapterState(bool enable);
        IObservable<IEnumerable<IDevice>> GetConnectedDevices();
        IObservable<IScanResult> Scan(ScanConfig config = null);
    }

    public interface IAdvertisementData
    {
        string LocalName { get; }
    }

    /// <summary>
    /// The library's scan result also gives the signal strength (Rssi); this stub's does not.
    /// </summary>
    public interface IScanResult
    {
        IDevice Device { get; }
        IAdvertisementData AdvertisementData { get; }
    }

    public interface IDevice
    {
        Guid Uuid { get; }
        string Name { get; }
        ConnectionStatus Status { get; }
        IObservable<IGattService> GetKnownService(Guid serviceUuid);
        void CancelConnection();
        IObservable<IDevice> WhenConnected();
        IObservable<IDevice> WhenDisconnected();
    }

    public interface IGattService
    {
        IDevice Device { get; }
        IObservable<IGattCharacteristic> GetKnownCharacteristics(params Guid[] characteristicIds);
    }

    public interface IGattCharacteristic
    {
        IGattService Service { get; }
        IObservable<CharacteristicGattResult> Read();
        IObservable<CharacteristicGattResult> Write(byte[] value);
        IObservable<bool> EnableNotifications(bool useIndicationsIfAvailable = false);
        IObservable<bool> DisableNotifications();
        IObservable<CharacteristicGattResult> WhenNotificationReceived();
    }

    public class CharacteristicGattResult
    {
        public CharacteristicGattResult(IGattCharacteristic characteristic, byte[] data)
        {
            Characteristic = characteristic;
            Data = data;
        }

        public IGattCharacteristic Characteristic { get; }
        public byte[] Data { get; }
    }

    public static class GuidExtension
    {
        /// <summary>
        /// Expands a 16- or 32-bit assigned number into the Bluetooth base UUID:
        /// 0x180F gives 0000180f-0000-1000-8000-00805f9b34fb.
        /// </summary>
        public static Guid UuidFromPartial(this int partial)
        {
            return new Guid($"{partial:x8}-0000-1000-8000-00805f9b34fb");
        }
    }

    public static class BleExtensions
    {
        /// <summary>Scans until the device with this id is seen, gives it and completes.</summary>
        public static IObservable<IDevice> ScanUntilDeviceFound(this IAdapter adapter, Guid deviceId)
        {
            return adapter.Scan(new ScanConfig())
                          .Where(r => r.Device.Uuid == deviceId)
                          .Select(r => r.Device)
                          .Take(1);
        }

        /// <summary>Connects, gives the device once it is connected and completes.</summary>
        public static IObservable<IDevice> ConnectWait(this IDevice device)
        {
            // Only a simulated device works here: any other IDevice fails this cast with
            // InvalidCastException, while the library connects any device.
            return ((SimulatedDevice)device).ConnectWait();
        }

        public static bool IsConnected(this IDevice device)
        {
            return device.Status == ConnectionStatus.Connected;
        }

        public static IObservable<CharacteristicGattResult> WriteCharacteristic(this IDevice device, Guid serviceUuid, Guid characteristicUuid, byte[] data)
        {
            return device.GetKnownService(serviceUuid)
                         .Select(s => s ?? throw new BleException($"Service {serviceUuid} not found"))
                         .SelectMany(s => s.GetKnownCharacteristics(characteristicUuid))
                         .SelectMany(c => c.Write(data));
        }

        /// <summary>
        /// Turns notifications on and gives each value received; unsubscribing turns them off.
        /// </summary>
        public static IObservable<CharacteristicGattResult> RegisterAndNotify(this IGattCharacteristic characteristic)
        {
            return Observable.Create<CharacteristicGattResult>(async ob =>
            {
                var sub = characteristic.WhenNotificationReceived().Subscribe(ob);
                await characteristic.EnableNotifications();
                return () =>
                {
                    sub.Dispose();
                    characteristic.DisableNotifications().Subscribe(_ => { }, _ => { });
                };
            });
        }
    }
}
