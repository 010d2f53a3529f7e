// Stand-in for Plugin.BluetoothLE (library not served here): CrossBleAdapter.Current is a simulated
// adapter. The launcher makes probes appear (name, uuid, services and characteristics with their
// values); scans report them, connecting and GATT reads/writes work on them, and bytes the launcher
// sends on a characteristic reach subscribers that enabled notifications.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Plugin.BluetoothLE
{
    public static class CrossBleAdapter
    {
        static readonly SimulatedAdapter _adapter = new SimulatedAdapter();

        public static IAdapter Current => _adapter;

        // The launcher uses this: a probe appears with its name, uuid and services (service uuid -> characteristic uuid -> value).
        public static void AddDevice(string name, Guid uuid, IDictionary<Guid, IDictionary<Guid, byte[]>> services)
        {
            _adapter.Add(new SimulatedDevice(_adapter, name, uuid, services));
        }

        // The launcher uses this: the probe sends these bytes on a characteristic; true when notifications were on.
        public static bool Notify(Guid deviceUuid, Guid characteristicUuid, byte[] data)
        {
            return _adapter.Find(deviceUuid)?.Notify(characteristicUuid, data) ?? false;
        }

        // The launcher uses this: the probe drops its connection (WhenDisconnected fires).
        public static void Disconnect(Guid deviceUuid)
        {
            _adapter.Find(deviceUuid)?.CancelConnection();
        }

        // The launcher uses this: Bluetooth is switched off or on (WhenStatusChanged fires).
        public static void SetPowered(bool on)
        {
            _adapter.SetStatus(on ? AdapterStatus.PoweredOn : AdapterStatus.PoweredOff);
        }
    }

    internal class SimulatedAdapter : IAdapter
    {
        readonly BehaviorSubject<AdapterStatus> _status = new BehaviorSubject<AdapterStatus>(AdapterStatus.PoweredOn);
        readonly List<SimulatedDevice> _devices = new List<SimulatedDevice>();
        int _scans;

        public AdapterStatus Status => _status.Value;

        public bool IsScanning => _scans > 0;

        public IObservable<AdapterStatus> WhenStatusChanged() => _status.AsObservable();

        /// <summary>Switching on takes a moment, as on a phone; switching off is at once.</summary>
        public void SetAdapterState(bool enable)
        {
            if (!enable)
                SetStatus(AdapterStatus.PoweredOff);
            else if (Status != AdapterStatus.PoweredOn)
                Task.Delay(500).ContinueWith(_ => SetStatus(AdapterStatus.PoweredOn));
        }

        internal void SetStatus(AdapterStatus status)
        {
            if (status == Status)
                return;
            _status.OnNext(status);
            if (status != AdapterStatus.PoweredOn)
            {
                foreach (var d in Snapshot())
                    d.CancelConnection();
            }
        }

        public IObservable<IEnumerable<IDevice>> GetConnectedDevices()
        {
            return Observable.Defer(() => Observable.Return<IEnumerable<IDevice>>(
                Snapshot().Where(d => d.Status == ConnectionStatus.Connected).ToList()));
        }

        /// <summary>
        /// Reports each present device that is not connected (so advertising) about once a second,
        /// on a background thread, while subscribed and the adapter is on.
        /// </summary>
        public IObservable<IScanResult> Scan(ScanConfig config = null)
        {
            // The config is ignored here, while Plugin.BluetoothLE applies its scan type and
            // service filter.
            return Observable.Create<IScanResult>(ob =>
            {
                System.Threading.Interlocked.Increment(ref _scans);
                var stop = new BooleanDisposable();
                var timer = Observable.Timer(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(1)).Subscribe(_ =>
                {
                    if (Status != AdapterStatus.PoweredOn)
                        return;
                    foreach (var d in Snapshot().Where(d => d.Status == ConnectionStatus.Disconnected))
                    {
                        if (stop.IsDisposed)
                            return;
                        ob.OnNext(new ScanResult(d));
                    }
                });
                return () =>
                {
                    if (stop.IsDisposed)
                        return;
                    stop.Dispose();
                    timer.Dispose();
                    System.Threading.Interlocked.Decrement(ref _scans);
                };
            });
        }

        internal void Add(SimulatedDevice device)
        {
            lock (_devices)
            {
                if (_devices.Any(d => d.Uuid == device.Uuid))
                    throw new ArgumentException($"Device {device.Uuid} is already there");
                _devices.Add(device);
            }
        }

        internal SimulatedDevice Find(Guid uuid) => Snapshot().FirstOrDefault(d => d.Uuid == uuid);

        List<SimulatedDevice> Snapshot()
        {
            lock (_devices)
                return _devices.ToList();
        }

        class ScanResult : IScanResult, IAdvertisementData
        {
            public ScanResult(IDevice device) { Device = device; }
            public IDevice Device { get; }
            public IAdvertisementData AdvertisementData => this;
            public string LocalName => Device.Name;
        }
    }

    internal class SimulatedDevice : IDevice
    {
        readonly BehaviorSubject<ConnectionStatus> _status = new BehaviorSubject<ConnectionStatus>(ConnectionStatus.Disconnected);
        readonly Dictionary<Guid, SimulatedService> _services;

        public SimulatedDevice(SimulatedAdapter adapter, string name, Guid uuid, IDictionary<Guid, IDictionary<Guid, byte[]>> services)
        {
            Adapter = adapter;
            Name = name;
            Uuid = uuid;
            _services = services.ToDictionary(s => s.Key, s => new SimulatedService(this, s.Value));
        }

        internal SimulatedAdapter Adapter { get; }
        public Guid Uuid { get; }
        public string Name { get; }
        public ConnectionStatus Status => _status.Value;

        // A subscriber made while the device is down hears of it at once.
        public IObservable<IDevice> WhenConnected() =>
            _status.Where(s => s == ConnectionStatus.Connected).Select(_ => (IDevice)this);

        public IObservable<IDevice> WhenDisconnected() =>
            _status.Where(s => s == ConnectionStatus.Disconnected).Select(_ => (IDevice)this);

        internal IObservable<IDevice> ConnectWait()
        {
            return Observable.Create<IDevice>(ob =>
            {
                if (Adapter.Status != AdapterStatus.PoweredOn)
                {
                    ob.OnError(new BleException("Bluetooth is off"));
                    return Disposable.Empty;
                }
                var sub = WhenConnected().Take(1).Subscribe(ob);
                if (Status == ConnectionStatus.Disconnected)
                {
                    _status.OnNext(ConnectionStatus.Connecting);
                    Task.Delay(200).ContinueWith(_ =>
                    {
                        if (Status == ConnectionStatus.Connecting)
                            _status.OnNext(ConnectionStatus.Connected);
                    });
                }
                return sub;
            });
        }

        public void CancelConnection()
        {
            if (Status == ConnectionStatus.Disconnected)
                return;
            foreach (var c in _services.Values.SelectMany(s => s.Characteristics.Values))
                c.Notifying = false;
            _status.OnNext(ConnectionStatus.Disconnected);
        }

        public IObservable<IGattService> GetKnownService(Guid serviceUuid)
        {
            return WhenUp(() => Observable.Return<IGattService>(_services.TryGetValue(serviceUuid, out var s) ? s : null));
        }

        internal IObservable<T> WhenUp<T>(Func<IObservable<T>> action)
        {
            return Observable.Defer(() => Status == ConnectionStatus.Connected
                ? action()
                : Observable.Throw<T>(new BleException($"Device {Name} is not connected")));
        }

        internal bool Notify(Guid characteristicUuid, byte[] data)
        {
            var c = _services.Values.Select(s => s.Characteristics.TryGetValue(characteristicUuid, out var ch) ? ch : null)
                                    .FirstOrDefault(ch => ch != null);
            return c != null && c.Notify(data);
        }
    }

    internal class SimulatedService : IGattService
    {
        public SimulatedService(SimulatedDevice device, IDictionary<Guid, byte[]> characteristics)
        {
            Device = device;
            Characteristics = characteristics.ToDictionary(c => c.Key, c => new SimulatedCharacteristic(this, c.Value));
        }

        public SimulatedDevice SimDevice => (SimulatedDevice)Device;
        public IDevice Device { get; }
        internal Dictionary<Guid, SimulatedCharacteristic> Characteristics { get; }

        public IObservable<IGattCharacteristic> GetKnownCharacteristics(params Guid[] characteristicIds)
        {
            return SimDevice.WhenUp(() =>
            {
                var found = characteristicIds.Where(Characteristics.ContainsKey).Select(id => (IGattCharacteristic)Characteristics[id]).ToList();
                return found.Count == 0
                    ? Observable.Throw<IGattCharacteristic>(new BleException($"Characteristic {string.Join(", ", characteristicIds)} not found"))
                    : found.ToObservable();
            });
        }
    }

    internal class SimulatedCharacteristic : IGattCharacteristic
    {
        readonly Subject<CharacteristicGattResult> _notifications = new Subject<CharacteristicGattResult>();
        readonly SimulatedService _service;
        byte[] _value;

        public SimulatedCharacteristic(SimulatedService service, byte[] value)
        {
            _service = service;
            _value = value ?? new byte[0];
        }

        public IGattService Service => _service;
        internal bool Notifying { get; set; }

        public IObservable<CharacteristicGattResult> Read()
        {
            return _service.SimDevice.WhenUp(() => Observable.Return(new CharacteristicGattResult(this, (byte[])_value.Clone())));
        }

        public IObservable<CharacteristicGattResult> Write(byte[] value)
        {
            return _service.SimDevice.WhenUp(() =>
            {
                _value = (byte[])value.Clone();
                return Observable.Return(new CharacteristicGattResult(this, value));
            });
        }

        public IObservable<bool> EnableNotifications(bool useIndicationsIfAvailable = false)
        {
            // The argument is ignored here; Plugin.BluetoothLE uses indications when asked and the
            // characteristic offers them.
            return _service.SimDevice.WhenUp(() => { Notifying = true; return Observable.Return(true); });
        }

        public IObservable<bool> DisableNotifications()
        {
            return _service.SimDevice.WhenUp(() => { Notifying = false; return Observable.Return(true); });
        }

        public IObservable<CharacteristicGattResult> WhenNotificationReceived() => _notifications.AsObservable();

        internal bool Notify(byte[] data)
        {
            _value = (byte[])data.Clone();
            if (!Notifying || _service.SimDevice.Status != ConnectionStatus.Connected)
                return false;
            _notifications.OnNext(new CharacteristicGattResult(this, data));
            return true;
        }
    }
}
