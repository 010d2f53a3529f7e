/*
 * Describes a Bluetooth LE probe driver that binds to a device, exposes its identity, battery and
 * firmware details, and streams probe events.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    public interface IProbeDriver
    {
        int BatteryLevel { get; }
        string SerialNumber { get; }
        string DeviceName { get; }
        Guid? DeviceId { get; }
        bool HasDevice { get; }

        string FirmwareVersion { get; }
        Task<bool> BindTo(IDevice device, bool useFahrenheit, TimeSpan suggestedTimeout);
        /// <summary>
        /// Readings are pushed as an observable sequence that callers subscribe to.
        /// </summary>
        IObservable<ProbeEvent> StartReading();
        bool IsConnected { get; }
        bool WillAutoReconnect { get; set; }
        Task Close();
        Task AppDidCapture();
    }
}
