/*
 * Manages one Bluetooth LE oil-quality probe at a time: it scans for a supported device, binds a
 * driver to it, and turns the driver's readings into manager events. The constructor watches the
 * adapter state, reporting each change and reconnecting when the adapter powers back on after a
 * connection was requested. ConnectAsync first tries a short scan for the remembered device and
 * falls back to a full low-latency scan, whose results go through OnScanResult into
 * ConnectToDevice. ConnectToDevice wires up disconnection, binding and reading subscriptions in
 * one CompositeDisposable. DisconnectCore later tears those down and closes the driver. The
 * remembered device id is set only once readings arrive, and is cleared when a quick scan fails or
 * reading errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using MvvmCross;
using Plugin.BluetoothLE;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Cosmos.CalsaRo.Renderers.XForms.BLE;
using Cosmos.CalsaRo.Renderers.XForms.Commands;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class OilQualityProbeManager : IOilQualityProbeManager
    {
        public static TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Bounds the quick scan for the remembered device; once it passes without a match, the
        /// timeout error sends ConnectAsync to a full scan.
        /// </summary>
        public static TimeSpan KnownDeviceTimeout { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Upper bound on BindTo tries per connection. With 5, the tries get 2, 4, 6, 8 and 10
        /// second timeouts.
        /// </summary>
        public static int BindtoAttemptCount { get; set; } = 5;

        private ILogger _log;
        /// <summary>
        /// The driver for the device being connected or connected; null when idle. IsConnected,
        /// GetConnectedDeviceInfo and the event handlers all read it.
        /// </summary>
        private IProbeDriver _currentDriver;
        /// <summary>
        /// Subscription of the full scan only; its being non-null is what makes ConnectAsync refuse
        /// to start another scan.
        /// </summary>
        private IDisposable _scan;
        private Guid _lastConnectedDeviceId;               // Remember the last connected device incase we lose connection we know which one to connect to.
        private IProbeChecker _lastProbeChecker;
        /// <summary>
        /// Set by ConnectAsync and cleared by DisconnectAsync; the adapter status handler
        /// reconnects on power-on only while it is true.
        /// </summary>
        private bool _connectionRequested;
        /// <summary>
        /// Set by SoftDisconnectAsync and cleared by ConnectAsync. While true, a lost connection is
        /// reported without reconnect, the link is cancelled and the driver is dropped.
        /// </summary>
        private bool _disconnectOnLostConnection;
        private IAppSettings _appSettings;
        private ITranslator _translator;

        private readonly IPermissions _permissions;

        /// <summary>
        /// Tried in insertion order by OnScanResult, so the first checker whose CanHandle accepts a
        /// scan result decides the driver type.
        /// </summary>
        private readonly List<IProbeChecker> _probeCheckers = new List<IProbeChecker>();
        /// <summary>
        /// Maps a device Uuid to the checker that recognised it during a full scan, so the quick
        /// scan can build a driver for a device it finds by id alone.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IProbeChecker> _deviceTypes = new ConcurrentDictionary<Guid, IProbeChecker>();

        /// <summary>
        /// Holds the disconnection, connection and ConnectWait subscriptions of the current device;
        /// it is replaced per device and disposed by DisconnectCore.
        /// </summary>
        private CompositeDisposable _cd;
        /// <summary>
        /// Subscription to the driver's reading stream, started after a successful bind; disposed
        /// on disconnection and before a new one is started.
        /// </summary>
        private IDisposable _dataObs;

        private IAdapter BleAdapter { get; set; }

        /// <summary>
        /// Written only right after a successful bind, so it holds the level at connection time and
        /// is zero before any probe has bound.
        /// </summary>
        private int _batteryLevel;
        public int? BatteryLevel => _batteryLevel;

        public bool IsReady
        {
            get
            {
                // Without an adapter the manager can't scan, so it reports not ready rather than
                // failing.
                if (BleAdapter is null)
                {
                    return false;
                }

                return BleAdapter.Status == AdapterStatus.PoweredOn;
            }
        }

        public event OilQualityProbeButtonPressedEventHandler OnProbeButtonPressed;
        public event ProbeConnectedEventHandler OnProbeConnected;
        public event ProbeDisconnectedEventHandler OnProbeDisconnected;     // this side orientated: software requested disconnection (using Disconnect())
        public event ProbeLostEventHandler OnProbeLost;                     // device/hardware side orientated device lost

        public event OilQualityReadingObtainedEventHandler OnOilQualityReadingObtained;
        public event TemperatureReadingObtainedEventHandler OnTemperatureReadingObtained;
        public event ProbeManagerStatusEventHandler OnStatusChange;

        /// <summary>
        /// Last adapter status handled, used to suppress repeated notifications; DisconnectCore
        /// resets it to null so the next status is reported again.
        /// </summary>
        private AdapterStatus? _lastAdapterStatus;

        public OilQualityProbeManager()
        {
            _log = ServiceLocator.Current.GetInstance<ILogger>();
            _log.Debug("Constructing OilQualityProbeManager");

            _permissions = CrossPermissions.Current;
            _appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            _translator = ServiceLocator.Current.GetInstance<ITranslator>();

            BleAdapter = CrossBleAdapter.Current;
            // The handler is async void in effect, so a reconnect started here runs without the
            // adapter stream waiting on it.
            BleAdapter.WhenStatusChanged().Subscribe(async (status) =>
            {

                // No change
                if (status == _lastAdapterStatus)
                {
                    return;
                }

                // The listener sees the status before any probe-lost notice or reconnect triggered
                // by the same change.
                OnStatusChange?.Invoke(new ProbeManagerStatusEventArgs(StatusFromBleStatus(status), ""));

                if (status == AdapterStatus.PoweredOff)
                {
                    _log.Information("Bluetooth adapter powered off");

                    // Really would want this tohave been called with the tablet was connected to
                    if (_currentDriver != null)
                        OnProbeLost?.Invoke(new ProbeDisconnectedEventArgs(false, "", ""));

                    // Ends only the full scan; a running quick scan is held in a local of
                    // ConnectAsync and isn't stopped here.
                    StopScanning();
                }
                else if (status == AdapterStatus.PoweredOn)
                {
                    // Reconnects only if a connection was asked for and not withdrawn, and no
                    // driver currently reports a connection.
                    if (_connectionRequested && !IsConnected())
                    {
                        _log.Debug("Bluetooth adapter powered on, connection required");
                        await ConnectAsync();
                    }
                }

                _lastAdapterStatus = status;
            });

            // Note this list of checkers could get updated if we can add some checkers dynamically.
            _probeCheckers.Add(new EmersonOilChecker());
            // Order matters: OnScanResult takes the first checker that can handle a scan result.
            _probeCheckers.Add(new QsrHandleChecker());
        }

        public async Task ConnectAsync()
        {
            // Marks the connection as wanted, so a later adapter power-on retries, and cancels any
            // pending soft disconnect.
            _connectionRequested = true;
            _disconnectOnLostConnection = false;

            // Only a full scan is guarded here; the quick scan isn't stored in _scan.
            if (_scan != null)
            {
                _log.Warning("Already running a scan");
                return;
            }

            UserDialogs.Instance.Toast(_translator.Translate("Hud_LookingForProbe"));

            // Goofy bit of code that only happens if Xamarin fails to initialise Locations service for Android correctly
            if (Device.RuntimePlatform == "Android")
            {
                var permissionLocation = await _permissions.CheckPermissionStatusAsync(Permission.Location);
                if (permissionLocation != PermissionStatus.Granted)
                {
                    var result = await _permissions.RequestPermissionsAsync(Permission.Location);
                    // Only the first entry of the returned permission map is looked at. If
                    // permission is denied, ConnectAsync returns with the connection still marked
                    // as requested.
                    if (result.First().Value == PermissionStatus.Granted)
                    {
                        // Trigger btle adaptor - it should then start scanning by itself.
                        BleAdapter.SetAdapterState(true);
                    }
                    else
                    {
                        return;
                    }
                }
            }

            // Also covers the case where the adapter was just switched on above but isn't powered
            // on yet; the status handler will call ConnectAsync again on power-on.
            if (BleAdapter.Status != AdapterStatus.PoweredOn)
            {
                UserDialogs.Instance.Toast(_translator.Translate("Hud_BluetoothOffCantConnect"));
                return;
            }

            // A remembered id exists only after an earlier connection delivered readings, so this
            // branch reconnects to that device before scanning for any probe.
            if (_lastConnectedDeviceId != Guid.Empty)
            {
                // Disconnect any connected device that isn't the one we're after
                if (IsConnected())
                {
                    // The remembered device, if it will auto-reconnect, is kept and told to capture
                    // instead of being replaced.
                    if (_currentDriver?.DeviceId == _lastConnectedDeviceId && (_currentDriver?.WillAutoReconnect ?? false))
                    {
                        _log.Debug($"Already connected to device: Id {_lastConnectedDeviceId}");
                        await _currentDriver.AppDidCapture();
                        return;
                    }
                    else
                    {
                        // already connected but not the device we want or shouldn't
                        _log.Warning($"Partially connected, disconnecting device: Id {_lastConnectedDeviceId}");
                        // Any other connected state is torn down first. The remembered id is kept,
                        // so the quick scan below still targets it.
                        await DisconnectCore();
                    }                   
                }

                // Try to rapidscan in for the last saved device manually
                var connectedDevices = await BleAdapter.GetConnectedDevices();
                // Each device the adapter still lists as connected is cancelled, with a one second
                // pause between them, so the wanted device becomes discoverable again.
                foreach (var device in connectedDevices)
                {
                    _log.Warning($"Adapter says device {device.Uuid} {device.Name} is already connected ({device.Status}), closing it");
                    device.CancelConnection();
                    await Task.Delay(1000);
                }

                _log.Debug($"Scanning for last device: Id {_lastConnectedDeviceId}");

                IDisposable quickScan = null;
                try
                {
                    quickScan = BleAdapter.ScanUntilDeviceFound(_lastConnectedDeviceId)
                                                .Timeout(KnownDeviceTimeout)
                                                .Subscribe(d =>
                                                {
                                                    // Needs the checker that OnScanResult recorded for
                                                    // this Uuid when the device was first found by a
                                                    // full scan.
                                                    var driver = _deviceTypes[d.Uuid].CreateDriverInstance(d);
                                                    ConnectToDevice(d, driver);
                                                }, onError: (err) =>
                                                {
                                                    // Runs on the Timeout error after KnownDeviceTimeout
                                                    // with no match, or on any scan error. The quick
                                                    // scan is dropped and the remembered device
                                                    // forgotten so later attempts go straight to a full
                                                    // scan.
                                                    quickScan?.Dispose();
                                                    _log.Debug($"quickscan: {err.Message}");
                                                    ClearLastKnownDevice();

                                                    // A full scan is started only when the adapter isn't
                                                    // already scanning; otherwise nothing new is
                                                    // subscribed and _scan stays as it was.
                                                    if (!BleAdapter.IsScanning)
                                                    {
                                                        _log.Debug("Doing full scan after error in quickscan");
                                                        _scan = BleAdapter.Scan(new ScanConfig() { ScanType = BleScanType.LowLatency }).Subscribe(OnScanResult);
                                                    }
                                                    else
                                                    {
                                                        _log.Debug("Adapter says it's already scanning");
                                                    }
                                                });
                }
                catch (Exception ex)
                {
                    // Handles exceptions thrown while setting up the quick scan the same way as
                    // its error callback: forget the device and fall back to a full scan.
                    _log.Warning($"quickscan: {ex.Message}");
                    quickScan?.Dispose();
                    ClearLastKnownDevice();

                    if (!BleAdapter.IsScanning)
                    {
                        _log.Debug("Doing full scan after exception in quickscan");
                        _scan = BleAdapter.Scan(new ScanConfig() { ScanType = BleScanType.LowLatency }).Subscribe(OnScanResult);
                    }
                    else
                    {
                        _log.Debug("Adapter says it's already scanning");
                    }
                }
            }
            else
            {
                // Disconnect any connected device else it'll let us rescan() until it's disconnected.
                var connectedDevices = await BleAdapter.GetConnectedDevices();
                // With no remembered device, every adapter-level connection is cancelled, one
                // second apart, before scanning for any supported probe.
                foreach (var device in connectedDevices)
                {
                    _log.Warning($"Adapter says device {device.Uuid} {device.Name} is already connected ({device.Status}), closing it");
                    device.CancelConnection();
                    await Task.Delay(1000);
                }

                // Find & connected to whatever we can.
                if (!BleAdapter.IsScanning)
                {
                    _log.Debug("Doing full scan");
                    _scan = BleAdapter.Scan(new ScanConfig() { ScanType = BleScanType.LowLatency }).Subscribe(OnScanResult);
                }
                else
                {
                    _log.Debug("Adapter says it's already scanning");
                } 
            }
        }

        public void Connect()
        {
            // Runs ConnectAsync on the thread pool and returns at once; exceptions from it aren't
            // observed by the caller.
            Task.Run(async () =>
            {
                await ConnectAsync();
            });
        }

        public void Disconnect()
        {
            Task.Run(async () =>
            {
                await DisconnectAsync();
            });
        }

        public async Task DisconnectAsync()
        {
            // Cleared first so an adapter power-on during teardown doesn't start a reconnect.
            _connectionRequested = false;

            // Fire the disconnect on another thread to not block the UI
            await Task.Delay(0);
            // DisconnectCore isn't awaited, so DisconnectAsync returns before the driver is closed
            // and OnProbeDisconnected is raised.
            DisconnectCore().FireAndForgetSafeAsync();
        }   
        
        public Task SoftDisconnectAync()
        {
            return Task.CompletedTask;
        }

        public async Task SoftDisconnectAsync()
        {
            // Changes nothing now. The effect comes when the connection is next lost:
            // WhenDisconnected then reports no reconnect, cancels the link and drops the driver.
            _disconnectOnLostConnection = true;
            await Task.Delay(0);
        }

        private async Task DisconnectCore()
        {
            //this is run on a separate Task because even when it's not awaited, it holds the GUI

            _log.Debug("DisconnectCore");
            // Scanning is stopped first so no scan result can start a new connection while the
            // current one is being closed.
            StopScanning();

            try
            {
                // Reading stops before the driver is closed, so no reading events fire for a
                // closing device.
                _dataObs?.Dispose();
            }
            catch(Exception ex)
            {
                _log.Error("DisconnectCore: dispose 1 error " + ex.Message);
            }

            _dataObs = null;

            string devicename = "";
            string deviceId = "";
            // The disconnected event fires only when there was a driver to close; it carries true
            // in the position OnProbeLost uses for the reconnect flag.
            if (_currentDriver != null)
            {
                devicename = _currentDriver.DeviceName;
                deviceId = _currentDriver.DeviceId?.ToString() ?? "";
                await _currentDriver.Close();

                // The event will (or rather should) provoke the form to show the probe being lost.
                OnProbeDisconnected?.Invoke(new ProbeDisconnectedEventArgs(true, devicename, deviceId));
            }
            _currentDriver = null;

            try 
            { 
                // Disposing the group ends the disconnection, connection and ConnectWait
                // subscriptions, so the later device disconnect doesn't raise OnProbeLost.
                _cd?.Dispose(); 
            } 
            catch(Exception ex) 
            { 
                _log.Error("DisconnectCore: dispose 2 error " + ex.Message); 
            }

            _cd = null;
            // The remembered device id isn't cleared here, so the next ConnectAsync tries a quick
            // scan for the same device.
            _lastAdapterStatus = null;
        }

        public bool IsConnected()
        {
            // Relies on the driver's own state; with no driver, the manager reports not connected.
            return _currentDriver?.IsConnected ?? false;
        }

        public ProbeDeviceInfo GetConnectedDeviceInfo()
        {
            // Returns null rather than partial data when not connected; otherwise missing driver
            // values become 0 or empty strings.
            if (!IsConnected())
            {
                return null;
            }

            var result = new ProbeDeviceInfo
            {
                BatteryLevel = _currentDriver?.BatteryLevel ?? 0,
                DeviceId = _currentDriver?.DeviceId?.ToString() ?? "",
                DeviceName = _currentDriver?.DeviceName ?? "",
                SerialNumber = _currentDriver?.SerialNumber ?? "",
            };

            return result;
        }

        public void AppDidCapture()
        {
            if (IsConnected())
            {
                // The returned task isn't awaited, so this returns before the driver has handled
                // the capture.
                _currentDriver.AppDidCapture();
            }
        }

        private void StopScanning()
        {
            _log.Debug("StopScanning");
            _scan?.Dispose();
            _scan = null;
        }

        private void OnScanResult(IScanResult scanResult)
        {
            // Results without a device are ignored, as are devices no checker accepts. Scanning
            // continues until a supported probe appears.
            if (scanResult?.Device == null)
            {
                return;
            }

            var probeChecker = _probeCheckers.FirstOrDefault(d => d.CanHandle(scanResult));
            if (probeChecker == null)
            {
                return;
            }

            var driver = probeChecker.CreateDriverInstance(scanResult.Device);
            // Recorded before connecting so a later quick scan for this Uuid can create the same
            // driver type.
            _deviceTypes[scanResult.Device.Uuid] = probeChecker;

            StopScanning();
            // Blocks the thread delivering scan results for one second after the scan is stopped,
            // before the connection attempt begins.
            System.Threading.Thread.Sleep(1000);

            ConnectToDevice(scanResult.Device, driver);
        }

        private void ConnectToDevice(IDevice targetDevice, IProbeDriver driver)
        {
            _log.Debug($"ConnectToDevice : Device {targetDevice.Name}, Id {targetDevice.Uuid}");

            var tracker = Mvx.IoCProvider.Resolve<ITracker>();

            // Disconnect 
            try { _cd?.Dispose(); } catch(Exception ex) { _log.Warning("ConnectToDevice: dispose error " + ex.Message); }
            _cd = new CompositeDisposable();

            // The driver is set before any subscription so the handlers below act on this device's
            // driver.
            _currentDriver = driver;

            var disconObs = targetDevice.WhenDisconnected()
                .Skip(1)
                .Subscribe(device =>
            {
                _log.Debug($"WhenDisconnected: Device {device.Name}, Id {device.Uuid}");

                _dataObs?.Dispose();
                _dataObs = null;

                // With no driver left, the loss is reported as reconnecting. A soft disconnect
                // overrides this to false.
                var reconnect = _currentDriver?.WillAutoReconnect ?? true;

                // Soft disconnect while the probemanager.SoftDisconnect doesn't own our disconnection.
                if (_disconnectOnLostConnection)
                {
                    reconnect = false;
                }

                OnProbeLost?.Invoke(new ProbeDisconnectedEventArgs(reconnect, device.Name, device.Uuid.ToString()));

                // Soft disconnect while the probemanager.SoftDisconnect doesn't own our disconnection.
                if (_disconnectOnLostConnection)
                {
                    _log.Debug("WhenDisconnected: will CancelConnection because checklist isn't using it");

                    try
                    {
                        // The device might already be disconnected, in that case we don't care
                        device.CancelConnection();
                    }
                    catch { }

                    // Dropping the driver makes IsConnected false, so a later ConnectAsync or
                    // adapter power-on starts a fresh connection.
                    _currentDriver = null;
                }

            }, onError: (err) =>
            {
                _log.Warning("WhenDisconnected: onError " + err.Message);
            }, onCompleted: () =>
            {
                _log.Debug("WhenDisconnected: onCompleted");
            });

            _cd.Add(disconObs);

            // Subscribed before ConnectWait starts below, so binding begins as soon as the device
            // reports connected.
            var obs = targetDevice.WhenConnected().Subscribe(async (device) =>
            {
                _log.Debug("Connect subscription...");

                StopScanning();

                // We only manage to find&connect to a device right after the BindTo failed next&n times, see BindtoAttemptCount
                bool binded = false;
                int bindAttemptCount = 0;
                // Stops on success, after BindtoAttemptCount tries, or once the driver reports not
                // connected. The post-increment compares the old count, so 5 gives tries 1 to 5.
                // In the worst case that is 2+4+6+8+10 = 30 s of timeouts plus 5 × 1.5 s of
                // pauses.
                while (!binded 
                        && (bindAttemptCount++ < BindtoAttemptCount)
                        && (_currentDriver?.IsConnected ?? false))
                {
                    try
                    {
                        // this could throw
                        var timeout = TimeSpan.FromSeconds(bindAttemptCount * 2);
                        // The scale flag is true only when the setting equals the Fahrenheit key
                        // exactly; any other value binds in Celsius.
                        binded = await _currentDriver.BindTo(device, _appSettings.TemperatureScale == "temperature_scale_fahrenheit", timeout);
                    }
                    catch (Exception ex)
                    {
                        _log.Warning($"Connect subscription {bindAttemptCount} BindTo exception: {ex.Message}");
                    }

                    // Each failed try is tracked with its number, then waits 1.5 s before the loop
                    // condition is checked again.
                    if (!binded)
                    {
                        tracker.Track("BleBindToFailure", new Dictionary<string, string>
                        {
                            { "DeviceId" , device.Uuid.ToString() },
                            { "Attempt" , bindAttemptCount.ToString() }
                        });

                        await Task.Delay(1500);
                    }
                }

                if (!binded)
                {
                    _log.Error("Connect subscription BindTo...giving up!");
                    tracker.Track("BleBindToFailure2", new Dictionary<string, string>
                        {
                            { "DeviceId" , device.Uuid.ToString() }
                        });

                    // Auto-reconnect is turned off before closing, so the resulting disconnection
                    // is reported to listeners as not reconnecting.
                    if (_currentDriver != null)
                    {
                        _currentDriver.WillAutoReconnect = false;
                        await _currentDriver.Close();
                    }
                    return;
                }

                // Cached once here; BatteryLevel returns this value and isn't updated by later
                // readings.
                _batteryLevel = _currentDriver.BatteryLevel;

                UserDialogs.Instance.Toast(_translator.Translate("Hud_ConnectedToProbe"));
                OnProbeConnected?.Invoke(new ProbeConnectedEventArgs(_currentDriver.BatteryLevel, device.Name, device.Uuid.ToString()));

                // A reading subscription left from an earlier connect notification is disposed so
                // only one stream feeds the events.
                if (_dataObs != null)
                {
                    _log.Debug("Connect subscription...already got DataObserver");

                    _dataObs?.Dispose();
                    _dataObs = null;
                }

                _dataObs = _currentDriver.StartReading().Subscribe((e) => 
                {
                    if (e.OilQualityReadingData != null)
                    {
                        // A capture request from the probe goes to OnProbeButtonPressed instead of
                        // being reported as a reading.
                        if (e.OilQualityReadingData.CaptureRequested)
                        {
                            _log.Debug("Calling [OnProbeButtonPressed]");
                            OnProbeButtonPressed?.Invoke(new OilQualityProbeReadingEventArgs(e.OilQualityReadingData));
                        }
                        else
                        {
                            _log.Debug($"Calling OnOilQualityReadingObtained [{e.OilQualityReadingData.OilTpm}  %]");
                            OnOilQualityReadingObtained?.Invoke(new OilQualityProbeReadingEventArgs(e.OilQualityReadingData));
                        }
                    }

                    // Checked independently, so one reading event can raise both an oil and a
                    // temperature event.
                    if (e.TemperatureProbeReadingData != null)
                    {
                        _log.Debug($"Calling OnTemperatureReadingObtained [{e.TemperatureProbeReadingData.TemperatureInCelsius}  C]");
                        OnTemperatureReadingObtained?.Invoke(new TemperatureProbeReadingEventArgs(e.TemperatureProbeReadingData));
                    }

                    // Only after a reading arrives is the device treated as good: auto-reconnect
                    // is enabled and its id remembered for the next quick scan.
                    if (_currentDriver != null)
                    {
                        _currentDriver.WillAutoReconnect = true;

                        SetLastKnownDevice(device.Uuid);                        
                    }

                }, onError: (err) =>
                {
                    _log.Error($"StartReading error: " + err.Message);

                    var props = new Dictionary<string, string>
                    {
                        { "DeviceId", device.Uuid.ToString() },
                        { "Msg", "BleStartReadingError" },
                        { "ErrMsg", err.Message }
                    };

                    // The error is reported twice, once as a handled error and once as a tracked
                    // event, with the same device id and message.
                    tracker.HandledError(err, props);


                    var backupProps = new Dictionary<string, string>
                    {
                        { "DeviceId", device.Uuid.ToString() },
                        { "ErrMsg", err.Message }
                    };

                    tracker.Track("BleStartReadingError", backupProps);

                    if (_currentDriver != null)
                    {
                        // Auto-reconnect is disabled and the device forgotten so the cancelled
                        // connection below is reported as not reconnecting and the next
                        // ConnectAsync does a full scan.
                        _currentDriver.WillAutoReconnect = false; 
                    }

                    ClearLastKnownDevice();

                    try
                    {
                        // The device might already be disconnected, in that case we don't care
                        device.CancelConnection();
                    }
                    catch { }
                });

            }, onError: (err) =>
            {
                _log.Error($"WhenConnected error: " + err.Message);
            }, onCompleted: () =>
            {
                _log.Debug($"WhenConnected completed:");
            });

            _cd.Add(obs);

            // Reports the adapter's current status along with a connecting message before the
            // connection attempt starts.
            OnStatusChange?.Invoke(new ProbeManagerStatusEventArgs(StatusFromBleStatus(BleAdapter.Status), "connecting"));

            // Subscribing is what starts the connection attempt. The handlers only log; binding
            // and events come from the WhenConnected subscription.
            var obsConnect = targetDevice.ConnectWait()
                           .Subscribe((device) =>
                           {
                               _log.Debug($"ConnectWait: {device.Name}, {device.Uuid}, IsConnected: {device.IsConnected()}");
                           }, onError: (err) =>
                           {
                               _log.Error($"ConnectWait error: " + err.Message);
                           }, onCompleted: () =>
                           {
                               _log.Debug($"ConnectWait completed");
                           });

            // Adding it to the group lets DisconnectCore or the next ConnectToDevice abandon a
            // pending connection attempt.
            _cd.Add(obsConnect);
        }

        //Remembers the last connected device
        private void SetLastKnownDevice(Guid deviceId)
        {
            _lastConnectedDeviceId = deviceId;
        }

        //Forgets what it remembers about the last connected device
        private void ClearLastKnownDevice()
        {
            _log.Debug("ClearLastKnownDevice");
            // With the empty Guid, ConnectAsync skips the quick scan and does a full scan.
            _lastConnectedDeviceId = Guid.Empty;
        }

        // This converts Plugin.BluetoothLE.AdapterStatus to Smartcore.BluetoothAdapterStatus
        private BluetoothAdapterStatus StatusFromBleStatus(AdapterStatus bleStatus)
        {
            var result = Cosmos.CalsaRo.Renderers.SmartCore.BluetoothAdapterStatus.Unknown;

            // Each plugin status maps to the same-named status. Any value not listed becomes
            // Unknown, as does Unknown itself.
            switch (bleStatus)
            {
                case AdapterStatus.Unauthorized:
                    result = Cosmos.CalsaRo.Renderers.SmartCore.BluetoothAdapterStatus.Unauthorized;
                    break;
                case AdapterStatus.Unsupported:
                    result = Cosmos.CalsaRo.Renderers.SmartCore.BluetoothAdapterStatus.Unsupported;
                    break;
                case AdapterStatus.Resetting:
                    result = Cosmos.CalsaRo.Renderers.SmartCore.BluetoothAdapterStatus.Resetting;
                    break;
                case AdapterStatus.Unknown:
                    result = Cosmos.CalsaRo.Renderers.SmartCore.BluetoothAdapterStatus.Unknown;
                    break;
                case AdapterStatus.PoweredOff:
                    result = Cosmos.CalsaRo.Renderers.SmartCore.BluetoothAdapterStatus.PoweredOff;
                    break;
                case AdapterStatus.PoweredOn:
                    result = Cosmos.CalsaRo.Renderers.SmartCore.BluetoothAdapterStatus.PoweredOn;
                    break;
                default:
                    result = Cosmos.CalsaRo.Renderers.SmartCore.BluetoothAdapterStatus.Unknown;
                    break;
            }

            return result;
        }
    }
}
