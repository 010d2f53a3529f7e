// Stand-in for the phone the app runs on: Android's part (it starts the launcher activity,
// MainActivity, and calls its lifecycle through Instrumentation as the system does, and runs the
// main thread's loop), its touch screen (Screen.cs: what shows, taps, typing, the back key) and the
// device inputs that the other stand-ins take (dialog answers, barcodes, photos, Bluetooth probes,
// the network, permissions, app restrictions, the push token). Execute runs one command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.App;
using Android.Content;
using Android.OS;
using Cosmos.CalsaRo.Renderers.XForms.Droid;
using Plugin.BluetoothLE;
using Plugin.FirebasePushNotification;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace Launcher
{
    public class Phone
    {
        // The services and characteristics of the probes the app's drivers know, for `probe NAME UUID`
        // (the first name that NAME starts with, so Blue2 comes after Blue2-DIR and Blue2-MFT).
        const string Blue2Dxx = "180f:2a19=50,6435908B-982E-4761-9EAA-BBB072119496:6435952A-982E-4761-9EAA-BBB072119496," +
            "64354DDF-982E-4761-9EAA-BBB072119496:6435FA3E-982E-4761-9EAA-BBB072119496=01,64354DDF-982E-4761-9EAA-BBB072119496:6435D55B-982E-4761-9EAA-BBB072119496=14," +
            "64354DDF-982E-4761-9EAA-BBB072119496:64352455-982E-4761-9EAA-BBB072119496,64354DDF-982E-4761-9EAA-BBB072119496:64353D6C-982E-4761-9EAA-BBB072119496";
        const string Blue2 = "F2B32C77-EA68-464B-9CD7-A22CBFFB98BD";
        const string Thermapen = "45544942-4C55-4554-4845-524DB87AD700";
        static readonly Dictionary<string, string> KnownProbes = new Dictionary<string, string>
        {
            ["Blue2-DIR"] = Blue2Dxx,
            ["Blue2-MFT"] = Blue2Dxx + ",643533F2-982E-4761-9EAA-BBB072119496:64352456-982E-4761-9EAA-BBB072119496",
            ["Blue2"] = $"180f:2a19=50,{Blue2}:78544003-4394-4FC2-8CFD-BE6A00AA701B,{Blue2}:28EF0770-3640-4565-A99B-D07CF6A9103F=43," +
                $"{Blue2}:7d53f0b7-33aa-4939-98c6-39fcd1fa9b06=14,{Blue2}:4134a840-cbfa-455a-a3a9-6b78cc64dc72=01," +
                $"{Blue2}:67586205-9CDE-4B5C-A565-57197E3B7319,{Blue2}:C717CBAE-241C-4856-9829-A26351BAE626",
            ["Thermapen"] = $"180f:2a19=50,{Thermapen}:45544942-4C55-4554-4845-524DB87AD701,{Thermapen}:45544942-4C55-4554-4845-524DB87AD705," +
                $"{Thermapen}:45544942-4C55-4554-4845-524DB87AD709=0001001400",
            ["QsrHandle"] = "180f:2a19=50,51535248-414E-444C-4500-000000000000:51535248-414E-444C-4500-000000000001",
            ["Oil-Tester"] = "fee0:fee1",
        };

        static int _requests;
        readonly Instrumentation _system = new Instrumentation();
        bool _inBackground;

        public Activity Activity { get; private set; }

        /// <summary>Starts the app as tapping its icon does (create, then resume).</summary>
        public void Start()
        {
            // Where version tracking keeps its launches: the app's files, in its data folder.
            VersionTracking.FilePath = Path.Combine(Android.App.Application.DataDir, "files", "versiontracking.txt");
            // Requests under way keep the phone busy (see Settle); offline, none gets out (see Network).
            System.Diagnostics.ActivitySource.AddActivityListener(new System.Diagnostics.ActivityListener
            {
                ShouldListenTo = source => source.Name == "System.Net.Http",
                Sample = (ref System.Diagnostics.ActivityCreationOptions<System.Diagnostics.ActivityContext> _) =>
                    System.Diagnostics.ActivitySamplingResult.PropagationData,
                ActivityStarted = _ => Interlocked.Increment(ref _requests),
                ActivityStopped = _ => Interlocked.Decrement(ref _requests)
            });
            HttpClient.DefaultProxy = new Network();

            Activity = new MainActivity();
            OnMain(() =>
            {
                _system.CallActivityOnCreate(Activity, null);
                _system.CallActivityOnResume(Activity);
            });
        }

        /// <summary>What the screen shows now.</summary>
        public string Screen() => Launcher.Screen.Read().ToString();

        /// <summary>Runs one command and lets the app settle.</summary>
        public void Execute(string line)
        {
            var words = Regex.Matches(line.Trim(), "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            var rest = words.Length > 1 ? line.Trim().Substring(line.Trim().IndexOf(' ') + 1).Trim() : "";
            Action action;
            try
            {
                action = Command(words.FirstOrDefault()?.ToLowerInvariant(), words.Skip(1).ToArray(), rest);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                action = () => Console.WriteLine($"? {e.Message}");
            }
            action();
            Settle();
        }

        /// <summary>The action a command stands for; its arguments are read here, before anything runs.</summary>
        Action Command(string name, string[] args, string rest)
        {
            switch (name)
            {
                case "screen":
                    return () => Console.Write(_inBackground ? "(the home screen: the app is in the background)\n" : Screen());
                case "tap":
                    return Touch(() => Tap(rest));
                case "hold":
                    return Touch(() => Hold(rest));
                case "type":
                    return Touch(Field(args, i => i.Type != null, false));
                case "pick":
                    // A time (21:30) goes to a time picker, any other value to the other inputs: a
                    // date and time question shows a date and a time picker under one name.
                    var isTime = Regex.IsMatch(args.LastOrDefault() ?? "", @"^\d{1,2}:\d{2}$");
                    return Touch(Field(args, i => i.Type != null && i.Field is TimePicker == isTime, false));
                case "toggle":
                    return Touch(Field(args.Append("").ToArray(), i => i.Field is Switch, true));
                case "back":
                    return () =>
                    {
                        Touch(Activity.OnBackPressed)();
                        if (Activity.IsTaskMovedToBack && !_inBackground)
                        {
                            OnMain(() => _system.CallActivityOnPause(Activity));
                            _inBackground = true;
                        }
                    };
                case "menu":
                    return Touch(() =>
                    {
                        var menu = Launcher.Screen.Pages().OfType<MasterDetailPage>().LastOrDefault();
                        if (menu == null)
                            Console.WriteLine("? this page has no side menu");
                        else
                            menu.IsPresented = !menu.IsPresented;
                    });
                case "answer":
                    return Touch(() => Answer(rest));
                case "home":
                    // The home key, then the app's icon again.
                    return () =>
                    {
                        if (!_inBackground)
                        {
                            OnMain(() =>
                            {
                                _system.CallActivityOnUserLeaving(Activity);
                                _system.CallActivityOnPause(Activity);
                            });
                        }
                        _inBackground = false;
                        OnMain(() => _system.CallActivityOnResume(Activity));
                    };
                case "wait":
                    var seconds = double.Parse(rest, CultureInfo.InvariantCulture);
                    return () => Looper.MainLooper.RunFor(TimeSpan.FromSeconds(seconds));
                case "scan":
                    return Device(() => ZXingScannerView.Scan(rest) ? null : "? the camera is not scanning");
                case "photo":
                    var photo = Path.GetFullPath(rest);
                    if (!File.Exists(photo))
                        throw new ArgumentException($"no picture file {photo}");
                    return () => MediaPicker.SetNextPhoto(photo);
                case "probe":
                    var services = new Dictionary<Guid, IDictionary<Guid, byte[]>>();
                    var spec = args.Length > 2 ? args[2] : KnownProbes.FirstOrDefault(p => args[0].StartsWith(p.Key)).Value
                        ?? throw new ArgumentException($"usage: probe NAME UUID SERVICE:CHAR[=HEX],...  (known: {string.Join(", ", KnownProbes.Keys)})");
                    foreach (var part in spec.Split(','))
                    {
                        var m = Regex.Match(part, "^([^:]+):([^=]+)(?:=(.*))?$");
                        var service = Uuid(m.Groups[1].Value);
                        if (!services.ContainsKey(service))
                            services[service] = new Dictionary<Guid, byte[]>();
                        services[service][Uuid(m.Groups[2].Value)] = m.Groups[3].Success ? Convert.FromHexString(m.Groups[3].Value) : null;
                    }
                    var device = Guid.Parse(args[1]);
                    return () => CrossBleAdapter.AddDevice(args[0], device, services);
                case "notify":
                    var (uuid, characteristic, bytes) = (Guid.Parse(args[0]), Uuid(args[1]), Convert.FromHexString(args[2]));
                    return Device(() => CrossBleAdapter.Notify(uuid, characteristic, bytes) ? null : "? nobody listens to that characteristic");
                case "drop":
                    var dropped = Guid.Parse(rest);
                    return Device(() => { CrossBleAdapter.Disconnect(dropped); return null; });
                case "bluetooth":
                    var on = rest == "on";
                    return Device(() => { CrossBleAdapter.SetPowered(on); return null; });
                case "offline":
                case "online":
                    return () => Network.Offline = name == "offline";
                case "permission":
                    var status = rest == "denied" ? PermissionStatus.Denied : PermissionStatus.Granted;
                    return () => CrossPermissions.Answer = status;
                case "restrict":
                    // Read by the app when it next resumes (`home`).
                    var (key, value) = (args[0], args[1]);
                    if (bool.TryParse(value, out var flag))
                        return () => RestrictionsManager.Restrictions.PutBoolean(key, flag);
                    return () => RestrictionsManager.Restrictions.PutString(key, value);
                case "token":
                    return Device(() => { CrossFirebasePushNotification.RefreshToken(rest); return null; });
                default:
                    throw new ArgumentException($"unknown command {name}");
            }
        }

        /// <summary>
        /// A touch goes to the main thread, which tells the activity of it before the app handles
        /// it.
        /// </summary>
        Action Touch(Action touch) => () =>
        {
            if (_inBackground)
                Console.WriteLine("? the app is in the background (home brings it back)");
            else
                OnMain(() =>
                {
                    Activity.OnUserInteraction();
                    touch();
                });
        };

        /// <summary>Runs the action on the app's main thread, then lets the app settle.</summary>
        static void OnMain(Action action)
        {
            Looper.MainLooper.Post(action);
            Settle();
        }

        /// <summary>Runs the action on the app's main thread and waits until the loop is idle.</summary>
        internal static void Post(Action action)
        {
            Looper.MainLooper.Post(action);
            RunUntilIdle();
        }

        /// <summary>A device input arrives on a thread of its own, as from the hardware.</summary>
        static Action Device(Func<string> input) => () =>
        {
            var task = Task.Run(input);
            while (!task.IsCompleted)
                Looper.MainLooper.RunFor(TimeSpan.FromMilliseconds(10));
            if (task.Result != null)
                Console.WriteLine(task.Result);
        };

        void Tap(string text)
        {
            // An open dialog covers the page.
            if (UserDialogs.OpenDialogs.Any())
            {
                Answer(text);
                return;
            }
            var screen = Launcher.Screen.Read();
            var item = screen.Find(text, i => i.Tap != null, i => i.Texts);
            Launcher.Screen.Held = null;
            if (item != null)
                item.Tap();
            else
                Console.WriteLine(screen.Find(text, i => true, i => i.Texts) != null ? $"? {text} does nothing when tapped" : $"? no {text} on the screen");
        }

        /// <summary>A long press on a list row: its context actions show until the next tap.</summary>
        static void Hold(string text)
        {
            var screen = Launcher.Screen.Read();
            var row = screen.Find(text, i => i.Actions != null, i => i.Texts);
            if (row != null)
                Launcher.Screen.Held = row.Actions;
            else
                Console.WriteLine(screen.Find(text, i => true, i => i.Texts) != null ? $"? {text} has no actions on a long press" : $"? no {text} on the screen");
        }

        static void Answer(string text)
        {
            if (!UserDialogs.Answer(text))
                Console.WriteLine($"? no dialog has {text}");
        }

        /// <summary>
        /// Sets an input found by its name: the longest run of leading words that names one, or
        /// the first word; the rest is the value (none for a toggle).
        /// </summary>
        static Action Field(string[] args, Func<Shown, bool> kind, bool toggle) => () =>
        {
            var screen = Launcher.Screen.Read();
            for (var n = args.Length - 1; n >= 1; n--)
            {
                var name = string.Join(" ", args.Take(n));
                var field = screen.Find(name, kind, i => i.Names);
                if (field != null && (n == 1 || field.Names.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase))))
                {
                    try
                    {
                        field.Type(toggle ? null : string.Join(" ", args.Skip(n)));
                    }
                    catch (FormatException e)
                    {
                        Console.WriteLine($"? {e.Message}");
                    }
                    return;
                }
            }
            Console.WriteLine($"? no field {args.FirstOrDefault()} on the screen");
        };

        /// <summary>A Bluetooth uuid, full or the 16-bit short form (180f).</summary>
        static Guid Uuid(string text) => text.Length <= 6
            ? Convert.ToInt32(text.Replace("0x", ""), 16).UuidFromPartial()
            : Guid.Parse(text);

        /// <summary>
        /// Runs the main loop until a quiet moment passes in which it has nothing to run, no
        /// request is under way and the app's other threads are near idle (at most 20 s).
        /// </summary>
        static void Settle()
        {
            RunUntilIdle();
            // The web views' engine goes where they were sent.
            while (Launcher.Screen.Read().WebViews.Any(web => Browser.For(web).Load()))
                RunUntilIdle();
        }

        static void RunUntilIdle()
        {
            var quiet = TimeSpan.FromMilliseconds(300);
            var end = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < end)
            {
                var (start, cpu) = (DateTime.UtcNow, System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime);
                Looper.MainLooper.RunUntilIdle(quiet, end - start);
                var elapsed = DateTime.UtcNow - start;
                if (elapsed < quiet * 1.5 && Volatile.Read(ref _requests) == 0 &&
                    System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime - cpu < elapsed / 10)
                    return;
            }
        }

        /// <summary>Offline, every request goes to a closed port, as with no network; online, straight out.</summary>
        class Network : IWebProxy
        {
            static volatile bool _offline;
            static readonly Uri Nowhere = ClosedPort();

            public static bool Offline
            {
                get => _offline;
                set
                {
                    _offline = value;
                    Connectivity.NetworkAccess = value ? NetworkAccess.None : NetworkAccess.Internet;
                }
            }

            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination) => _offline ? Nowhere : destination;

            public bool IsBypassed(Uri host) => !_offline;

            static Uri ClosedPort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return new Uri($"http://127.0.0.1:{port}/");
            }
        }
    }
}
