/*
 * Feeds simulated Bluetooth probes into the scripted Phone and checks the captured readings, the
 * screens and the sent checklist. It also covers temperature monitoring, the extras' links and the
 * help e-mail. probe announces a device of a given driver under the Probe id, notify delivers a
 * raw reading from it and drop takes it away. Readings depend on the order of these commands and
 * the waits between them.
 */
using Xunit;

namespace CalsaRo.Tests.Jobs
{
    /// <summary>
    /// Bluetooth temperature probes ("Food safety probes") and oil probes ("Fryer oil check"), the
    /// handheld thermometer, temperature monitoring, the extras' web links and help's support e-mail.
    /// </summary>
    public class ProbeAndExtrasTests
    {
        /// <summary>
        /// One device id serves every test, and every reading and button press is addressed to it.
        /// </summary>
        const string Probe = "99999999-0000-4000-8000-000000000001";
        /// <summary>
        /// Signs in and opens "Food safety probes", whose first question takes a probe reading.
        /// </summary>
        const string OpenProbes = Phone.SignIn + "tap Daily operations\ntap Food safety probes\n";

        /// <summary>
        /// Each driver's probe appears, sends the same temperature twice (the smoother then calls
        /// it stable) and its button is pressed: the reading is captured and the checklist moves on.
        /// </summary>
        [Theory]
        [InlineData("Blue2", "78544003-4394-4FC2-8CFD-BE6A00AA701B 37352E35B043", "78544003-4394-4FC2-8CFD-BE6A00AA701B 37352E35B04353")]
        [InlineData("Blue2-DIR", "6435952A-982E-4761-9EAA-BBB072119496 000097420100", "6435952A-982E-4761-9EAA-BBB072119496 000097420500")]
        [InlineData("Blue2-MFT", "6435952A-982E-4761-9EAA-BBB072119496 000097420000", "6435952A-982E-4761-9EAA-BBB072119496 000097420400")]
        [InlineData("Thermapen", "45544942-4C55-4554-4845-524DB87AD701 00009742", "45544942-4C55-4554-4845-524DB87AD705 01")]
        [InlineData("QsrHandle", "51535248-414E-444C-4500-000000000001 00009742ffffffff00", "51535248-414E-444C-4500-000000000001 00009742ffffffff01")]
        public void RecordATemperatureWithABluetoothProbe(string name, string reading, string buttonPress)
        {
            using var phone = new Phone();
            var capture = $"notify {Probe} {reading}\nnotify {Probe} {reading}\nnotify {Probe} {buttonPress}\nwait 2\n";
            // The first capture answers the first step, and the screen then shows the Chilled
            // step. The second capture answers that last step and finishes the checklist.
            var output = phone.Run(OpenProbes + $"probe {name} {Probe}\nwait 4\n" + capture + "screen\n" + capture);
            Assert.Contains("[Loading] Captured 75.5", output);
            Assert.Contains("== Chilled | Chilled ==", output);
            // The reading captured on the last step finishes the checklist and is sent with it.
            Assert.Matches("IsFinished=\"True\".*Name=\"Display chiller temp\"[^>]*AnswerSource=\"probe\".*?<Answer><!\\[CDATA\\[75.5\\]\\]>", Assert.Single(phone.Finished()));
        }

        [Fact]
        public void RecordATemperatureByManualEntry()
        {
            using var phone = new Phone();
            // Typing 70 and tapping Next answers the same first step without a probe.
            var output = phone.Run(OpenProbes + "type Tap for manual entry 70\ntap Next\nscreen");
            Assert.Contains("== Chilled | Chilled ==", output);
        }

        /// <summary>
        /// The oil probe's reading in hot oil is captured from the screen at Harbour Road's fryers.
        /// The QSR handle here has an oil probe fitted and no temperature probe.
        /// </summary>
        [Theory]
        [InlineData("Oil-Tester", "fee1 0103020652000000030200c80000")]
        [InlineData("QsrHandle", "51535248-414E-444C-4500-000000000001 ffffffff0000a04102")]
        public void RecordOilQualityWithABluetoothOilProbe(string name, string reading)
        {
            using var phone = new Phone();
            // Fryer oil check is offered at the other store, so the store is changed first. The
            // single reading, taken by tapping Capture, finishes the checklist at once.
            var output = phone.Run(Phone.SignIn + "menu\ntap Change location\ntap All locations\ntap Harbour Road\ntap Daily operations\ntap Fryer oil check\n" +
                                   $"probe {name} {Probe}\nwait 4\nnotify {Probe} {reading}\ntap Capture\nwait 2\nscreen");
            Assert.Contains("[Loading] Captured 20.0", output);
            Assert.Contains("Fryer oil check\nThe checklist has been sent", output);
            Assert.Matches("IsFinished=\"True\".*Name=\"Fryer oil\".*?<Answer><!\\[CDATA\\[20.0\\]\\]>", Assert.Single(phone.Finished()));
        }

        [Fact]
        public void AProbeLostBlanksItsReadingAndCapture()
        {
            using var phone = new Phone();
            // One reading arrives, then the probe is dropped, with the screen printed before and
            // after.
            var output = phone.Run(OpenProbes + $"probe Blue2-MFT {Probe}\nwait 4\nnotify {Probe} 6435952A-982E-4761-9EAA-BBB072119496 000097420000\n" +
                                   $"screen\ndrop {Probe}\nscreen");
            var lost = output.Substring(output.IndexOf("> drop"));
            Assert.Contains("75.5\n°C\n[ Capture ]\n", output);
            // After the drop, the reading shows "---", a search message appears and Capture is
            // disabled.
            Assert.Contains("Core temperature of hot-held food (°C)\n(menu_dots)\nSearching for probe...\n▽ 90\n---\n[ Capture ] (disabled)", lost);
        }

        [Fact]
        public void TemperatureMonitoring()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "menu\ntap Temperature monitoring\ntype Search walk\nscreen\ntap Walk-in fridge\nscreen");
            Assert.Contains("## Refrigerators\n• Walk-in fridge | ", output);
            // Only the output after the search is checked, so the freezer listed before it does
            // not count.
            Assert.DoesNotContain("Chest freezer", output.Substring(output.IndexOf("> type Search")));
            Assert.Contains("== Walk-in fridge ==", output);
            // The fridge's screen lists its readings, one of them 4.4.
            Assert.Matches(@"• [^\n]+ \| 4\.4\n", output);
        }

        [Fact]
        public void HandheldThermometer()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + $"menu\ntap Extras\ntap Thermometer\nprobe Blue2-DIR {Probe}\nwait 4\n" +
                                   $"notify {Probe} 6435952A-982E-4761-9EAA-BBB072119496 000097420100\nscreen");
            // The thermometer screen shows the live reading with a percentage below it.
            Assert.Contains("== Thermometer ==\ntoolbar: (menu)\n75.5\n80%", output);
        }

        [Fact]
        public void ExtrasWebLinks()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "menu\ntap Extras\ntap Food safety guide");
            // The link is handed to the platform to open, not shown inside the app.
            Assert.Contains("[Android] open https://food-safety.example/guide", output);
        }

        [Fact]
        public void HelpEmailSupport()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "menu\ntap Help\ntap E-mail support\ntap OK");
            // Subject and body are URL-encoded, and the body names the signed-in user.
            Assert.Contains("[Android] open mailto:support@demo.example?subject=%5Bdemo%5D BrandM8 App support request&body=Logged in as%3A alice %28demo%29", output);
        }

        [Fact]
        public void WithTheServerDownMonitoringShowsNoDataAndExtrasOnlyTheThermometer()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "offline\nmenu\ntap Temperature monitoring\nscreen\nmenu\ntap Extras\nscreen");
            Assert.Contains("<Search: >\nNo data\n", output);
            // Appending "> " lets the assertion hold when Thermometer is the last line of the
            // output.
            Assert.Contains("• Thermometer\n> ", output + "> ");
            // Offline, the extras list holds only the thermometer, without the web links.
            Assert.DoesNotContain("Food safety guide", output);
        }
    }
}
