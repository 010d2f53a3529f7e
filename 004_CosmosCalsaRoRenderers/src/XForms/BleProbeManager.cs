/*
 * Keeps one Bluetooth LE temperature probe connected and turns its data into app events. It
 * watches the adapter's power state, looks for a device, hands it to a driver made by the first
 * matching checker, binds that driver with retries, and raises button-press and smoothed reading
 * events. ConnectAsync starts the flow: it first tries a quick scan for the remembered device id
 * and falls back to a full low-latency scan, whose results go through OnScanResult into
 * ConnectToDevice. ConnectToDevice keeps the per-device subscriptions in a composite disposable
 * and the data subscription in its own field, and DisconnectCore tears both down. The
 * _connectionRequested and _disconnectOnLostConnection flags, set by the public connect and
 * disconnect calls, decide whether an adapter power-on reconnects and whether a dropped link is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Plugin.BluetoothLE;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using MvvmCross;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.XForms.BLE;
using Cosmos.CalsaRo.Renderers.XForms.Commands;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <inheritdoc />
    public class BleProbeManager: ITemperatureProbeManager
    {
        /// <summary>
        /// Assigned once in the constructor from CrossBleAdapter.Current; IsReady and ConnectAsync
        /// read its Status.
        /// </summary>
        private Plugin.BluetoothLE.IAdapter BleAdapter { get; set; }
        /// <summary>
        /// Copied from the driver after a successful bind; it reads 0 until the first bind and
        /// DisconnectCore leaves it unchanged.
        /// </summary>
        public int? BatteryLevel => _batteryLevel;

        /// <summary>
        /// Order matters: OnScanResult takes the first checker whose CanHandle accepts a result, so
        /// the order of the Add calls in the constructor decides which driver wins when several
        /// match.
        /// </summary>
        private  List<IProbeChecker>  _probeCheckers = new List<IProbeChecker>();

        /// <summary>
        /// Maps device GUID to IProbeChecker instance so we can use it again later
        /// </summary>
        private  System.Collections.Concurrent.ConcurrentDictionary<Guid, IProbeChecker> _deviceTypes = new System.Collections.Concurrent.ConcurrentDictionary<Guid, IProbeChecker>();

        private readonly ILogger _log;

        /// <summary>
        /// Set in ConnectToDevice and cleared by DisconnectCore or by a cancelled lost link;
        /// IsConnected and most callbacks read the link state through it.
        /// </summary>
        private IProbeDriver _currentDriver;
        /// <summary>
        /// Subscription to the full scan only; while it is non-null, ConnectAsync returns early.
        /// The quick-scan subscription is kept in a local instead.
        /// </summary>
        private IDisposable _scan;
        /// <summary>
        /// Guid.Empty means no remembered device. It is set on every event from the data stream and
        /// cleared when the quick scan fails or the data stream errors.
        /// </summary>
        private Guid _lastConnectedDeviceId;
        private IProbeChecker _lastProbeChecker;
        /// <summary>
        /// True after ConnectAsync and false after DisconnectAsync; the adapter handler reconnects
        /// on power-on only while this is true.
        /// </summary>
        private bool _connectionRequested;
        /// <summary>
        /// Set by SoftDisconnectAsync and cleared by ConnectAsync; while true, a dropped link is
        /// reported as not reconnecting and its connection is cancelled.
        /// </summary>
        private bool _disconnectOnLostConnection;
        private IAppSettings _appSettings;
        /// <summary>
        /// One smoother serves every connection, so its state carries over from one probe session
        /// to the next.
        /// </summary>
        private readonly TemperatureSmoother _stabiliser;
        private readonly ITranslator _translator;
        private readonly Plugin.Permissions.Abstractions.IPermissions _permissions;

        /// <summary>
        /// Ready only when an adapter exists and reports PoweredOn; Resetting, Unauthorized and the
        /// other states all count as not ready.
        /// </summary>
        public bool IsReady { get => BleAdapter != null && BleAdapter.Status == Plugin.BluetoothLE.AdapterStatus.PoweredOn; }

        public event TemperatureProbeButtonPressedEventHandler      OnProbeButtonPressed;
        public event ProbeConnectedEventHandler                     OnProbeConnected;
        public event ProbeDisconnectedEventHandler                  OnProbeDisconnected;
        public event ProbeLostEventHandler                          OnProbeLost;
        public event TemperatureReadingObtainedEventHandler         OnReadingObtained;
        public event ProbeManagerStatusEventHandler                 OnStatusChange;


        public static TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// KnownDeviceTimeout specifies how long we look for the last known device
        /// before falling back to a full scan
        /// </summary>
        public static TimeSpan KnownDeviceTimeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Retry count for BindTo
        /// </summary>
        public static int BindtoAttemptCount { get; set; } = 5;

        /// <summary>
        /// Starts as null so that the first adapter status always gets through the duplicate
        /// filter. DisconnectCore resets it, so the next status after a disconnect is raised even
        /// if it has not changed.
        /// </summary>
        private Plugin.BluetoothLE.AdapterStatus? _lastAdapterStatus = null;

        private int _batteryLevel;
        /// <summary>
        /// Holds the WhenDisconnected, WhenConnected and ConnectWait subscriptions for the current
        /// device; ConnectToDevice replaces it for each new device.
        /// </summary>
        private System.Reactive.Disposables.CompositeDisposable _cd;

        /// <summary>
        /// The StartReading subscription, kept apart from _cd because it is created inside the
        /// WhenConnected callback and is dropped on link loss while the other subscriptions live
        /// on.
        /// </summary>
        private System.IDisposable _dataObs;

        public BleProbeManager()
        {
            _log = ServiceLocator.Current.GetInstance<ILogger>();
            _log.Debug("Constructing BleProbeManager");

            _permissions = CrossPermissions.Current;
           
            _appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            _stabiliser = new TemperatureSmoother();
            _translator = ServiceLocator.Current.GetInstance<ITranslator>();

            BleAdapter = Plugin.BluetoothLE.CrossBleAdapter.Current;

            // The handler is an async lambda, so Subscribe does not wait for the ConnectAsync call
            // inside it.
            BleAdapter.WhenStatusChanged().Subscribe(async status =>
            {
                // The comparison uses a nullable, so while _lastAdapterStatus is null every status
                // is new.
                if (status == _lastAdapterStatus)
                {
                    // Avoid duplicate events
                    return;
                }

                // Listeners get the mapped status, with an empty message, before any reaction
                // below.
                OnStatusChange?.Invoke(new ProbeManagerStatusEventArgs(StatusFromBleStatus(status), ""));
                if (status == Plugin.BluetoothLE.AdapterStatus.PoweredOff)
                {
                    _log.Information("Bluetooth adapter powered off");
                    // OnProbeLost is raised only if a driver exists, with reconnecting false and
                    // empty name and id; the driver itself is not closed here.
                    if (_currentDriver != null)
                        OnProbeLost?.Invoke(new ProbeDisconnectedEventArgs(deviceName: "", id: "", reconnecting: false));
                    StopScanning();
                }
                else if (status == Plugin.BluetoothLE.AdapterStatus.PoweredOn && _connectionRequested && !IsConnected())
                {
                    // Reach out and look for the device
                    _log.Debug("Bluetooth adapter powered on, connection required");
                    // This runs only when a connection was requested and no driver reports itself
                    // connected, e.g. when Bluetooth is turned back on after ConnectAsync returned
                    // early because it was off.
                    await ConnectAsync();
                }
                // The status is recorded only after the awaited ConnectAsync has finished.
                _lastAdapterStatus = status;
            });

            // Registration order sets the matching priority used by OnScanResult.
            _probeCheckers.Add(new Blue2Checker());
            _probeCheckers.Add(new Blue2DxxChecker());
            _probeCheckers.Add(new Blue2MFTChecker());
            _probeCheckers.Add(new ThermapenChecker());
            _probeCheckers.Add(new QsrHandleChecker());
        }


        /// <summary>
        /// Starts ConnectAsync on the thread pool without waiting; the caller never sees its
        /// exceptions.
        /// </summary>
        public void Connect()
        {
            Task.Run(async () =>   await ConnectAsync());
        }

        public async Task ConnectAsync()
        {
            // Both flags are set before the early return below, so a repeat call while a scan is
            // running still counts as a request to connect.
            _connectionRequested = true;
            _disconnectOnLostConnection = false;

            if (_scan != null)
            {
                _log.Warning("Already running a scan");
                return;
            }

            UserDialogs.Instance.Toast(_translator.Translate("Hud_LookingForProbe"));

            // On Android the Location permission is checked and, if needed, requested. Only when
            // it is granted is the adapter switched on; otherwise the power check below decides.
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android) // Android 6 or later requires more permissions to find BLE devices
            {
                var status = await _permissions.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location);
                if (status != PermissionStatus.Granted)
                {
                    var permissionsResult = await _permissions.RequestPermissionsAsync(Plugin.Permissions.Abstractions.Permission.Location);
                    // Only one permission is requested, so the first entry in the result is its
                    // status.
                    status = permissionsResult.First().Value;
                }

                if (status == PermissionStatus.Granted)
                {
                    // Turn on bluetooth if its off
                    BleAdapter.SetAdapterState(true);
                }
            }
            
            // Make sure someone didn't just turn off Bluetotoh
            if (BleAdapter.Status != Plugin.BluetoothLE.AdapterStatus.PoweredOn)
            {
                // _connectionRequested stays true, so the adapter handler retries once the adapter
                // reports PoweredOn.
                UserDialogs.Instance.Toast(_translator.Translate("Hud_BluetoothOffCantConnect"));
                return;
            }

            // Is there anybody out there?
            // Connect and use the last device if we have one.
            if (_lastConnectedDeviceId != Guid.Empty)
            {
                // Already linked to the remembered id: either reuse the link or drop a
                // half-finished one.
                if (IsConnected() && _currentDriver?.DeviceId == _lastConnectedDeviceId)
                {
                    // WillAutoReconnect is set true by every data event and false after a bind
                    // give-up or a stream error, so true here means the driver has delivered data.
                    if (_currentDriver?.WillAutoReconnect == true)
                    {
                        // Perfect we're already connected to our last known device
                        _log.Debug($"Already connected to device: Id {_lastConnectedDeviceId}");
                        // Nothing is rescanned: the live driver is just told a capture happened.
                        await _currentDriver.AppDidCapture();
                        return;
                    }
                    else
                    {
                        _log.Warning($"Partially connected, disconnecting device: Id {_lastConnectedDeviceId}");
                        // DisconnectCore also nulls the driver and disposes the subscriptions; the
                        // flow then goes on to the quick scan.
                        await DisconnectCore();
                    }
                }

                // Close any devices the adapter already reports as connected, even if we're not connected,
                // to cover the case where Android has connected the last device on its own
                var connectedDevices = await BleAdapter.GetConnectedDevices();

                // Each device reported as connected is cancelled with a 1 s pause, so two such
                // devices add 2 s before scanning starts.
                foreach (var d in connectedDevices)
                {
                    _log.Warning($"Adapter says device {d.Uuid} {d.Name} is already connected ({d.Status}), closing it");
                    d.CancelConnection();

                    // Wait a bit for the device/adapter recover before trying to connect to something else
                    // Not sure why it needs this
                    await Task.Delay(1000);
                }

                // Try looking for a known device without a full scan
                _log.Debug($"Scanning for last device: Id {_lastConnectedDeviceId}");
                System.IDisposable quickScan = null;
                try
                {
                    // Scans only for the remembered id. If it is not found within
                    // KnownDeviceTimeout (5 s by default), Timeout raises an error and the onError
                    // handler below falls back to a full scan.
                    quickScan = BleAdapter.ScanUntilDeviceFound(_lastConnectedDeviceId)
                                        .Timeout(KnownDeviceTimeout)      // if we don't find the device within this time, start a scan instead
                                        .Subscribe
                                        (d =>
                                             {
                                                 // The checker comes from _deviceTypes, filled by
                                                 // OnScanResult when this device was found by an
                                                 // earlier full scan.
                                                 var driver = _deviceTypes[d.Uuid].CreateDriverInstance(d);
                                                 ConnectToDevice(d, driver);
                                             },
                                            onError: (System.Exception err) =>
                                            {
                                                // quickScan can still be null here if the error
                                                // fires while Subscribe is still running, hence the
                                                // null-conditional.
                                                quickScan?.Dispose();
                                                _log.Debug($"quickscan: {err.Message}");
                                                // Forgetting the device makes the next ConnectAsync
                                                // go straight to a full scan.
                                                ClearLastKnownDevice();

                                                if (!BleAdapter.IsScanning)
                                                {
                                                    _log.Debug("Doing full scan after error in quickscan");
                                                    // Kept in _scan so StopScanning and the early-return
                                                    // guard both see it.
                                                    _scan = BleAdapter.Scan(new Plugin.BluetoothLE.ScanConfig() { ScanType = Plugin.BluetoothLE.BleScanType.LowLatency }).Subscribe(OnScanResult);
                                                }
                                                else
                                                    _log.Debug("Adapter says it's already scanning");
                                            }
                                        );
                }
                catch (Exception ex)
                {
                    // Handles exceptions thrown while building or subscribing the quick scan, with
                    // the same fallback as onError.
                    _log.Debug($"quickscan: {ex.Message}");
                    quickScan?.Dispose();
                    ClearLastKnownDevice();

                    if (!BleAdapter.IsScanning)
                    {
                        _log.Debug("Doing full scan after exception in quickscan");
                        _scan = BleAdapter.Scan(new Plugin.BluetoothLE.ScanConfig() { ScanType = Plugin.BluetoothLE.BleScanType.LowLatency }).Subscribe(OnScanResult);
                    }
                    else
                        _log.Debug("Adapter says it's already scanning");
                }
                // Returns at once; connecting goes on in the scan callbacks.
                return;
            }

            // With no remembered device, any link the adapter already reports is closed the same
            // way before a full scan.
            var alreadyConnectedDevices = await BleAdapter.GetConnectedDevices();
            foreach (var d in alreadyConnectedDevices)
            {
                _log.Warning($"Adapter says device {d.Uuid} {d.Name} is already connected ({d.Status}), closing it");
                d.CancelConnection();
                // Wait a bit for the device/adapter recover before trying to connect to something else
                // Not sure why it needs this
                await Task.Delay(1000);
            }

            // Began scanning
            if (!BleAdapter.IsScanning)
            {
                _log.Debug("Doing full scan");
                // Every scan result goes to OnScanResult, which stops this scan on the first
                // match.
                _scan = BleAdapter.Scan(new Plugin.BluetoothLE.ScanConfig() { ScanType = Plugin.BluetoothLE.BleScanType.LowLatency}).Subscribe(OnScanResult);
            }
            else
                _log.Debug("Adapter says it's already scanning");
            return;
        }

        public void Disconnect()
        {
            // Fire-and-forget wrapper around DisconnectAsync.
            Task.Run(async () => await DisconnectAsync());
        }

        public async Task DisconnectAsync()
        {
            // User won't want us reconnecting anymore
            _connectionRequested = false;
            await Task.Delay(0);  // To get an async method  - Don't know why - to avoid compiler warning
            // DisconnectCore is started but not awaited, so DisconnectAsync completes before the
            // driver has closed.
            TaskUtilities.FireAndForgetSafeAsync(DisconnectCore());
        }

        public Task SoftDisconnectAync()
        {
            // Only forwards to SoftDisconnectAsync.
            return SoftDisconnectAsync();
        }

        public async Task SoftDisconnectAsync()
        {
            // The link stays up; the flag takes effect only when the WhenDisconnected handler next
            // fires.
            _disconnectOnLostConnection = true;
            await Task.Delay(0);  // To get an async method  - Don't know why - to avoid compiler warning
        }

        private async Task DisconnectCore()
        {
            _log.Debug("DisconnectCore");
            // The scan is stopped first so that a late scan result cannot start a new connection
            // during teardown.
            StopScanning();

            // The data subscription is disposed before the driver is closed, so the reading
            // handler stops before OnProbeDisconnected is raised.
            try { _dataObs?.Dispose(); }
            catch (Exception ex) { _log.Error($"DisconnectCore: dispose 1 error {ex.Message}"); }
            _dataObs = null;

            if (_currentDriver != null)
            {
                // Name and id are read before Close so the event can still report them.
                var deviceName = _currentDriver.DeviceName;
                var deviceId = _currentDriver.DeviceId?.ToString() ?? "";
                // Because of ConfigureAwait(false), the event and the rest of the method may run
                // on a thread-pool thread.
                await _currentDriver.Close().ConfigureAwait(false);
                OnProbeDisconnected?.Invoke(new ProbeDisconnectedEventArgs(reconnecting: false, deviceName, id: deviceId));
            }

            _currentDriver = null;
            // Disposing _cd ends the WhenDisconnected, WhenConnected and ConnectWait subscriptions
            // of the last device.
            try { _cd?.Dispose(); }
            catch (Exception ex) { _log.Error($"DisconnectCore: dispose 2 error {ex.Message}"); }
            _cd = null;
            _lastAdapterStatus = null;
        }

        public bool IsConnected()
        {
            // False when there is no driver.
            return _currentDriver?.IsConnected ?? false;
        }

        /// <inheritdoc />
        public ProbeDeviceInfo GetConnectedDeviceInfo()
        {
            // Returns null rather than an empty info object when nothing is connected.
            if (!IsConnected())
                return null;

            return new ProbeDeviceInfo()
            {
                BatteryLevel = _currentDriver?.BatteryLevel ?? 0,
                DeviceId = _currentDriver?.DeviceId?.ToString() ?? "",
                DeviceName = _currentDriver?.DeviceName ?? "",
                SerialNumber = _currentDriver?.SerialNumber ?? ""
            };
        }

        public void AppDidCapture()
        {
            if (IsConnected())
            {
                // The task the driver returns is not awaited here.
                _currentDriver.AppDidCapture();
            }
        }

        private void StopScanning()
        {
            _log.Debug("StopScanning");
            _scan?.Dispose();
            _scan = null;
        }

        /// <summary>
        /// OnScanResult raises its head whenever a new scan result is available
        /// </summary>
        private void OnScanResult(Plugin.BluetoothLE.IScanResult scanResult)
        {
            // Results without a device are ignored.
            if (scanResult == null || scanResult.Device == null)
                return;

            // Results no checker recognises are ignored, and the scan goes on.
            var probeChecker = _probeCheckers.FirstOrDefault(d => d.CanHandle(scanResult));
            if (probeChecker == null)
                return;

            var driver = probeChecker.CreateDriverInstance(scanResult.Device);
            // Remembers which checker handles this device id, for the quick-scan path in
            // ConnectAsync; a later match overwrites the entry.
            _deviceTypes[scanResult.Device.Uuid] = probeChecker;

            // Stopping the scan before connecting keeps later results from starting a second
            // connection.
            StopScanning();

            // Hopefully this Pause and StopScanning combine to make this predictable
            // Android can get very upset if you try to connect and stop scanning straight away
            Thread.Sleep(1000);
            // This runs after the 1 s pause, on the scan callback's thread.
            ConnectToDevice(scanResult.Device, driver);
        }

        private void ConnectToDevice(Plugin.BluetoothLE.IDevice targetDevice, IProbeDriver driver)
        {
            _log.Debug($"ConnectToDevice : Device {targetDevice.Name}, Id {targetDevice.Uuid}");

            // The tracker is resolved for each connection and captured by the callbacks below.
            var tracker = Mvx.IoCProvider.Resolve<ITracker>();

            // Subscriptions of any earlier device are dropped before new ones are made.
            try { _cd?.Dispose(); }
            catch (Exception ex) { _log.Warning($"ConnectToDevice: dispose error {ex.Message}"); }
            _cd = new System.Reactive.Disposables.CompositeDisposable();

            // The driver is set before subscribing because every callback below reads
            // _currentDriver.
            _currentDriver = driver;

            // Device drops connection
            var obs =
                // .Skip because we always get a `connected` device status the first time we subscribe
                targetDevice.WhenDisconnected().Skip(1).Subscribe(device =>
                {
                    // Only the data stream is dropped here; _cd stays alive so that a reconnect
                    // can fire WhenConnected again.
                    _log.Debug($"WhenDisconnected: Device {device.Name}, Id {device.Uuid}");
                    _dataObs?.Dispose();
                    _dataObs = null;

                    // With no driver left, the loss is reported as reconnecting unless a soft
                    // disconnect is pending.
                    var reconnecting = _currentDriver?.WillAutoReconnect ?? true;
                    if (_disconnectOnLostConnection)
                        reconnecting = false;

                    OnProbeLost?.Invoke(new ProbeDisconnectedEventArgs(reconnecting, device.Name, device.Uuid.ToString()));

                    if (_disconnectOnLostConnection)
                    {
                        _log.Debug("WhenDisconnected: will CancelConnection because checklist isn't using it");
                        try { device.CancelConnection(); }
                        catch { }
                        // After a soft disconnect the driver is dropped, so IsConnected becomes
                        // false and a later ConnectAsync starts over.
                        _currentDriver = null;
                    }
                },
                onError: (System.Exception err) => { _log.Warning($"WhenDisconnected: onError {err.Message}"); },
                onCompleted: () => { _log.Debug("WhenDisconnected: onCompleted"); });
            _cd.Add(obs);

            // The handler is async and runs on each connect, including reconnects of the same
            // device.
            var cobs = targetDevice.WhenConnected().Subscribe(async device =>
            {
                _log.Debug("Connect subscription...");
                // Stops any scan that may have restarted while the link was coming up.
                StopScanning();

                // Binding to the device
                var binded = false;
                var bindAttemptCount = 0;

                // The loop ends on success, after BindtoAttemptCount tries (5 by default), or once
                // the driver no longer reports a link. Because of the postfix increment, the
                // counter is 1 on the first pass.
                while (!binded && bindAttemptCount++ < BindtoAttemptCount && (_currentDriver?.IsConnected ?? false))
                {
                    try
                    {
                        // The timeout grows 2 s per try: 2, 4, 6, 8 and 10 s by default, plus a
                        // 1.5 s pause after each failure, so up to 37.5 s in all.
                        var timeout = TimeSpan.FromSeconds(bindAttemptCount * 2);
                        // The driver is told to use Fahrenheit only when the scale setting equals
                        // that exact string.
                        binded = await _currentDriver.BindTo(device, _appSettings.TemperatureScale == "temperature_scale_fahrenheit", timeout);
                    }
                    catch (Exception ex)
                    {
                        _log.Warning($"Connect subscription {bindAttemptCount} BindTo exception: {ex.Message}");
                    }

                    if (!binded)
                    {
                        tracker.Track("BleBindToFailure", new Dictionary<string, string>() { { "DeviceId", device.Uuid.ToString() }, { "Attempt", bindAttemptCount.ToString() } });
                        await Task.Delay(1500);
                    }
                }
                // Running out of tries and losing the link during binding both end here.
                if (!binded)
                {
                    _log.Error($"Connect subscription BindTo...giving up!");
                    tracker.Track("BleBindToFailure2", new Dictionary<string, string>() { { "DeviceId", device.Uuid.ToString() } });
                    if (_currentDriver != null)
                    {
                        // Marked as no auto-reconnect, so a later ConnectAsync for the same id
                        // disconnects it instead of reusing it.
                        _currentDriver.WillAutoReconnect = false;
                        await _currentDriver.Close();
                    }
                    return;
                }

                // The battery level is stored so BatteryLevel keeps the value read at bind time.
                _batteryLevel = _currentDriver.BatteryLevel;
                // Success
                UserDialogs.Instance.Toast(_translator.Translate("Hud_ConnectedToProbe"));
                OnProbeConnected?.Invoke(new ProbeConnectedEventArgs(batteryLevel: _currentDriver.BatteryLevel, deviceName: device.Name, id: device.Uuid.ToString()));

                // A reconnect can leave an old data subscription behind; it is dropped so that
                // each reading is raised only once.
                if (_dataObs != null)
                {
                    _log.Debug($"Connect subscription...already got DataObserver");
                    _dataObs?.Dispose();
                    _dataObs = null;
                }

                _dataObs = _currentDriver.StartReading().Subscribe((ProbeEvent e) =>
                {
                    if (e == null || e.TemperatureProbeReadingData == null)
                        return;

                    // Button presses are raised as OnProbeButtonPressed only; they are neither
                    // smoothed nor reported as readings.
                    if (e.TemperatureProbeReadingData.CaptureRequested)
                    {
                        _log.Debug("[OnProbeButtonPressed]");
                        OnProbeButtonPressed?.Invoke(new TemperatureProbeReadingEventArgs(e.TemperatureProbeReadingData));
                    }
                    else
                    {
                        if (e.TemperatureProbeReadingData.TemperatureInCelsius != null)
                        {
                            // The smoothed value is computed first, with the stable-delta setting
                            // cast to decimal as its threshold.
                            e.TemperatureProbeReadingData.StableTemperatureInCelsius =
                                _stabiliser.Smooth(e.TemperatureProbeReadingData.TemperatureInCelsius.Value,
                                    (decimal)_appSettings.TemperatureStableDelta);


                            // Note: if the driver's probe says it's stable then we'll let we defer, but
                            //    only if the probe has provided us with a temperature reading
                            if (e.TemperatureProbeReadingData.ProbeSaysItIsStable)
                            {
                                if (e.TemperatureProbeReadingData.TemperatureInCelsius != null)
                                {
                                    e.TemperatureProbeReadingData.StableTemperatureInCelsius = e.TemperatureProbeReadingData.TemperatureInCelsius.Value;
                                    _log.Debug("[Using MFT's stable override]");
                                }
                            }
                        }
                        // Readings with no temperature are still raised, with
                        // StableTemperatureInCelsius left as the driver set it.
                        _log.Debug($"[{e.TemperatureProbeReadingData.TemperatureInCelsius}  {e.TemperatureProbeReadingData.StableTemperatureInCelsius}]");
                        _log.Debug("[OnReadingObtained]");
                        OnReadingObtained?.Invoke(new TemperatureProbeReadingEventArgs(e.TemperatureProbeReadingData));
                    }

                    // Any event from the stream marks the driver as able to reconnect and
                    // remembers the device id, which enables the quick scan next time.
                    if (_currentDriver != null)
                    {
                        _currentDriver.WillAutoReconnect = true;
                        SetLastKnownDevice(device.Uuid);
                    }
                },
                    onError: (System.Exception err) =>
                 {
                     // A stream error is logged and tracked, and then the device is given up.
                     _log.Error("StartReading error: " + err.Message);
                     tracker.HandledError(err, new Dictionary<string, string>() { { "DeviceId", device.Uuid.ToString() }, { "Msg", "BleStartReadingError" }, { "ErrMsg", err.Message } });
                     tracker.Track("BleStartReadingError", new Dictionary<string, string>() { { "DeviceId", device.Uuid.ToString() }, { "ErrMsg", err.Message } });
                     if (_currentDriver != null)
                         _currentDriver.WillAutoReconnect = false;
                     // Forgetting the device makes the next ConnectAsync do a full scan.
                     ClearLastKnownDevice();
                     // Errors from CancelConnection are ignored here.
                     try { device.CancelConnection(); }
                     catch { }
                 });
            },
            onError: (System.Exception err) => { _log.Error("WhenConnected error: " + err.Message); },
            onCompleted: () => { _log.Debug("WhenConnected completed:"); });
            _cd.Add(cobs);

            // Attempt to connect to device
            OnStatusChange?.Invoke(new ProbeManagerStatusEventArgs(StatusFromBleStatus(BleAdapter.Status), "connecting"));
            // Starts the connection attempt; WhenConnected above does the work once the link is
            // up, and the subscription goes into _cd with the others.
            var wobs = targetDevice.ConnectWait().Subscribe(c =>
            {
                _log.Debug($"ConnectWait: {c.Name}, {c.Uuid}, IsConnected: {c.IsConnected()}");
            },
                onError: (System.Exception err) => { _log.Error("ConnectWait error: " + err.Message); },
                onCompleted: () => { _log.Debug("ConnectWait completed"); });
            _cd.Add(wobs);
        }

        private void SetLastKnownDevice(Guid deviceId)
        {
            // Only the data stream callback calls this, so a device is remembered only after it
            // has delivered data.
            _lastConnectedDeviceId = deviceId;
        }

        private void ClearLastKnownDevice()
        {
            _log.Debug("ClearLastKnownDevice");
            _lastConnectedDeviceId = Guid.Empty;
        }

        /// <summary>
        /// Maps the library's adapter states one-to-one onto the app's enum; any other value
        /// becomes Unknown.
        /// </summary>
        private BluetoothAdapterStatus StatusFromBleStatus(Plugin.BluetoothLE.AdapterStatus bleStatus)
        {
            switch (bleStatus)
            {
                case Plugin.BluetoothLE.AdapterStatus.Unknown: return BluetoothAdapterStatus.Unknown;
                case Plugin.BluetoothLE.AdapterStatus.Resetting: return BluetoothAdapterStatus.Resetting;
                case Plugin.BluetoothLE.AdapterStatus.Unsupported: return BluetoothAdapterStatus.Unsupported;
                case Plugin.BluetoothLE.AdapterStatus.Unauthorized: return BluetoothAdapterStatus.Unauthorized;
                case Plugin.BluetoothLE.AdapterStatus.PoweredOff: return BluetoothAdapterStatus.PoweredOff;
                case Plugin.BluetoothLE.AdapterStatus.PoweredOn: return BluetoothAdapterStatus.PoweredOn;
                default: return BluetoothAdapterStatus.Unknown;
            }
        }
    }
}
