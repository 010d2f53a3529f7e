/*
 * Drives the temperature and oil-quality question view models from packets sent through the
 * simulated Bluetooth adapter. Each probe test adds a device to CrossBleAdapter, builds its probe
 * manager and view model, and calls ViewAppearing before Connect. It then sends notifications and
 * runs Looper.MainLooper until idle, so that the view model's updates land before the asserts. The
 * constructor fills ServiceLocator and MvvmCross with fakes made by Fake and initialises Forms
 * before any view model is built. Read builds each question from checklist XML through the
 * question's own ReadXml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using Android.OS;
using CalsaRo.Tests.SmartCore;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels;
using Cosmos.Questionare;
using Cosmos.Questionare.Utility;
using MvvmCross;
using Plugin.BluetoothLE;
using Xamarin.Forms;
using Xunit;

namespace CalsaRo.Tests.App
{
    /// <summary>
    /// Probe readings from the simulated Bluetooth adapter through the app's probe managers and
    /// drivers to the question view models, and the reading rules those show.
    /// </summary>
    [Collection(SmartCoreDatabase.Name)]
    public class ProbeTests
    {
        public ProbeTests()
        {
            var logger = Fake<ILogger>();
            // Any type other than the three named resolves to null.
            ServiceLocator.SetResolver(t => t == typeof(ILogger) ? logger : t == typeof(ITranslator) ? new Translator()
                : t == typeof(ITimeZoneManager) ? new TimeZoneManager() : (object)null);
            Mvx.IoCProvider.RegisterSingleton(() => logger);
            Mvx.IoCProvider.RegisterSingleton<ITracker>(() => new AppCenterTracker());
            Mvx.IoCProvider.RegisterSingleton(() => Fake<ILocalise>(("GetCurrentCultureInfo", CultureInfo.InvariantCulture)));
            // DispatchProxy sees property reads as their get_ methods, so the keys use those
            // names. Values are returned as they are, so each must already have the property's
            // type, such as 0.1f for a float.
            Mvx.IoCProvider.RegisterSingleton(() => Fake<IAppSettings>(("get_TemperatureScale", "temperature_scale_celsius"), ("get_TemperatureStableDelta", 0.1f)));
            Forms.Init(null, null);
        }

        [Fact]
        public void ABlue2ReadingIsShownUnstableThenStableAndLockedForCapture()
        {
            var device = Guid.NewGuid();
            var temperatureChar = new Guid("6435952A-982E-4761-9EAA-BBB072119496");
            // The one-byte value 80 is what GetConnectedDeviceInfo later reports as the battery
            // level. The temperature characteristic starts with no value, so it gives readings
            // only through Notify.
            CrossBleAdapter.AddDevice("Blue2-DIR", device, new Dictionary<Guid, IDictionary<Guid, byte[]>>
            {
                [0x180f.UuidFromPartial()] = new Dictionary<Guid, byte[]> { [0x2a19.UuidFromPartial()] = new byte[] { 80 } },
                [new Guid("6435908B-982E-4761-9EAA-BBB072119496")] = new Dictionary<Guid, byte[]> { [temperatureChar] = null },
            });
            var manager = new BleProbeManager();
            var question = Read<TemperatureProbeQuestionareQuestion>("TempProbeQuestion", "MaxValue='5'", "MinStableValue='0' MaxStableValue='10'");
            var vm = new TemperatureQuestionViewModel(question, null, manager);
            vm.ViewAppearing();
            manager.Connect();

            // 4.0 °C from the jack (metadata 0), no error: the first sample only seeds the smoother.
            var reading = new byte[6];
            BitConverter.GetBytes(4.0f).CopyTo(reading, 0);
            Assert.True(SentOnceConnected(() => CrossBleAdapter.Notify(device, temperatureChar, reading), () => vm.CurrentReading != "---"));
            // The first stable check has nothing to compare with, so the value shows in the grey
            // used for unstable readings.
            Assert.Equal(("4.0", false, Color.FromHex("#bbb")), (vm.CurrentReading, vm.IsProbeValueStable, vm.ProbeValueColour));
            Assert.Equal(80, manager.GetConnectedDeviceInfo().BatteryLevel);

            // The same 4.0 again lies within the 0.1 stable delta set in the constructor, so the
            // reading turns stable and green.
            CrossBleAdapter.Notify(device, temperatureChar, reading);
            Looper.MainLooper.RunUntilIdle(TimeSpan.FromMilliseconds(100));
            Assert.Equal(("4.0", true, Color.FromHex("#47de2d")), (vm.CurrentReading, vm.IsProbeValueStable, vm.ProbeValueColour));

            // A stable reading within the question's stable range is locked: a low-error packet
            // no longer changes it, and it can be captured once.
            CrossBleAdapter.Notify(device, temperatureChar, new byte[] { 0, 0, 0, 0, 0, 0x2 });
            Looper.MainLooper.RunUntilIdle(TimeSpan.FromMilliseconds(100));
            Assert.Equal(("4.0", true), (vm.CurrentReading, vm.ReadingLocked));
            // Capture proposes the shown value with the source "probe" and then turns CanCapture
            // off, so a locked reading is captured only once.
            vm.CaptureCommand.Execute(null);
            Assert.Equal(("4.0", "probe", false), (question.ProposedAnswer, question.AnswerSource, vm.CanCapture));

            vm.ViewDisappearing();
            manager.DisconnectAsync().Wait();
        }

        [Fact]
        public void AnEmersonOilTesterReadingIsStableOnlyInHotOilAndColouredByTheLimit()
        {
            var device = Guid.NewGuid();
            var measureChar = 0xfee1.UuidFromPartial();
            CrossBleAdapter.AddDevice("Oil-Tester 2", device, new Dictionary<Guid, IDictionary<Guid, byte[]>>
            {
                [0xfee0.UuidFromPartial()] = new Dictionary<Guid, byte[]> { [measureChar] = null },
            });
            var manager = new OilQualityProbeManager();
            var question = Read<OilQualityQuestionareQuestion>("OilQualityQuestion", "MaxValue='24'");
            var vm = new OilQualityQuestionViewModel(question, null, manager);
            vm.ViewAppearing();
            manager.Connect();

            // Station 1; oil at 35.0 °C (0x015E tenths) with 20.0% TPM (0x00C8): too cool to be stable.
            byte[] Packet(int tenthsC, int tenthsTpm) => new byte[] { 1, 3, 2, (byte)(tenthsC >> 8), (byte)tenthsC, 0, 0, 0, 3, 2, (byte)(tenthsTpm >> 8), (byte)tenthsTpm, 0, 0 };
            // The stable range is not met at 35.0 °C, so the 20.0% TPM shows in grey.
            Assert.True(SentOnceConnected(() => CrossBleAdapter.Notify(device, measureChar, Packet(350, 200)), () => vm.CurrentReading != "---"));
            Assert.Equal(("20.0", false, Color.FromHex("#bbb")), (vm.CurrentReading, vm.IsProbeValueStable, vm.ProbeValueColour));

            // 1702 tenths is 170.2 °C, hot enough to be stable. 26.5% TPM is above the question's
            // MaxValue of 24, and it shows in #A2700E.
            CrossBleAdapter.Notify(device, measureChar, Packet(1702, 265));
            Looper.MainLooper.RunUntilIdle(TimeSpan.FromMilliseconds(100));
            Assert.Equal(("26.5", true, Color.FromHex("#A2700E")), (vm.CurrentReading, vm.IsProbeValueStable, vm.ProbeValueColour));

            // At 20.0%, within the 24 limit, the colour changes. The capture below takes this last
            // reading with the source "tpmprobe".
            CrossBleAdapter.Notify(device, measureChar, Packet(1702, 200));
            Looper.MainLooper.RunUntilIdle(TimeSpan.FromMilliseconds(100));
            Assert.Equal(Color.FromHex("#ffd101"), vm.ProbeValueColour);
            vm.CaptureCommand.Execute(null);
            Assert.Equal(("20.0", "tpmprobe"), (question.ProposedAnswer, question.AnswerSource));

            vm.ViewDisappearing();
            manager.DisconnectAsync().Wait();
        }

        [Fact]
        public void FahrenheitLimitsAreComparedInWholeDegreesAndManualEntriesStoredInCelsius()
        {
            var question = Read<TemperatureProbeQuestionareQuestion>("TempProbeQuestion", "MinValue='63'");
            // No probe manager is given; the stable flag and temperature are set directly, and in
            // Celsius 62.9 below the 63 minimum shows #a0ccff.
            var vm = new TemperatureQuestionViewModel(question, null, null) { IsProbeValueStable = true, CurrentTemp = 62.9m };

            Assert.Equal(Color.FromHex("#a0ccff"), vm.ProbeValueColour);
            vm.DisplayScale = TemperatureDisplayScale.F;
            // 62.9 °C is 145.2 °F and the 63 °C limit 145.4 °F: both show as 145, so it passes.
            Assert.Equal((145m, false, Color.FromHex("#47de2d")), (vm.MinPassTempDisplay.Value, vm.BelowMinPass, vm.ProbeValueColour));
            // 62.4 °C is 144.3 °F, which shows as 144 and falls below the 145 shown for the limit.
            vm.CurrentTemp = 62.4m;
            Assert.True(vm.BelowMinPass);
            vm.ProbeHasError = true;
            // The error colour takes the place of the limit colours.
            Assert.Equal(Color.FromHex("#FFCC00"), vm.ProbeValueColour);

            // With the scale in Fahrenheit, 150 is read as °F and stored in Celsius: (150 − 32) /
            // 1.8 = 65.56, kept as "65.6".
            vm.ManualValueCompleted("150");
            Assert.Equal(("65.6", "manual"), (question.ProposedAnswer, question.AnswerSource));
        }

        /// <summary>
        /// Sends until the question shows something: the first packets go unheard while the
        /// probe connects and the driver subscribes.
        /// </summary>
        static bool SentOnceConnected(Func<bool> send, Func<bool> shown) => SpinWait.SpinUntil(() =>
        {
            // The result of send is ignored; only shown ends the wait. SpinUntil gives false after
            // 15 seconds, and that fails the Assert.True around each call.
            send();
            Looper.MainLooper.RunUntilIdle(TimeSpan.FromMilliseconds(50));
            return shown();
        }, TimeSpan.FromSeconds(15));

        /// <summary>A question as the checklist XML holds it, with one pass/fail limit.</summary>
        static T Read<T>(string element, string limit, string attributes = "") where T : QuestionareQuestion, new()
        {
            var question = new T();
            // Each question and validator gets a new Guid Id. The limit text goes onto the
            // DecimalValidator and any extra attributes onto the question element.
            var reader = XmlReader.Create(new StringReader($"<{element} {attributes} Id='{Guid.NewGuid()}' Name='q'><Tags /><Description /><Validators />" +
                $"<Answer></Answer><PassFailValidators><DecimalValidator Id='{Guid.NewGuid()}' Name='v' {limit} /></PassFailValidators></{element}>"));
            // ReadXml is called with the reader already on the question's start element.
            reader.MoveToContent();
            question.ReadXml(reader);
            return question;
        }

        /// <summary>An interface whose members give the values named here, or their defaults.</summary>
        static T Fake<T>(params (string Member, object Value)[] values)
        {
            // DispatchProxy.Create returns an instance of FakeProxy typed as T, which is why the
            // cast through object reaches Values.
            var fake = DispatchProxy.Create<T, FakeProxy>();
            foreach (var (member, value) in values)
                ((FakeProxy)(object)fake).Values[member] = value;
            return fake;
        }

        public class FakeProxy : DispatchProxy
        {
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

            /// <summary>
            /// Lookup is by method name only, so overloads share one value. Members with no entry
            /// give a default value-type instance, and null for void or reference return types.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args) =>
                Values.TryGetValue(method.Name, out var value) ? value
                : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
