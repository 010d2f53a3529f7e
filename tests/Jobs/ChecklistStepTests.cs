using System;
using Xunit;

namespace CalsaRo.Tests.Jobs
{
    /// <summary>
    /// Filling in a checklist: start or resume it, move through its steps, save and exit, answer
    /// each question type, scan a barcode (jobs 9, 12, 13, 14, 15). "Opening checks" goes Kitchen,
    /// (Deep clean when the kitchen is not clean), Delivery; "Closing checks" has one step with the
    /// other question types.
    /// </summary>
    public class ChecklistStepTests
    {
        const string Opening = Phone.SignIn + "tap Daily operations\ntap Opening checks\n";
        const string Closing = Phone.SignIn + "tap Daily operations\ntap Closing checks\n";

        static string Kitchen(string clean = "Yes", string staff = "3") =>
            $"tap {clean}\ntype How many staff are on shift? {staff}\ntap Floors\ntap Next\n";

        /// <summary>The questionnaire the server keeps for alice's open run of that checklist at High Street.</summary>
        static string OnServer(Phone phone, string name) => phone.OnServer(phone.Candidate(name).GetProperty("LiveId").GetString());

        [Fact]
        public void StartAChecklist()
        {
            using var phone = new Phone();
            var output = phone.Run(Closing + "screen");
            Assert.Contains("== Close down | Close down ==\ntoolbar: Next\nAre all doors locked?", output);
            Assert.Contains("Name=\"Closing checks\"", OnServer(phone, "Closing checks"));
        }

        [Fact]
        public void MoveThroughSteps()
        {
            using var phone = new Phone();
            var output = phone.Run(Opening + Kitchen("No") + "screen\ntype What was cleaned? Fryers\ntap Next\nscreen\ntap Back\nscreen");
            // The rule sends an unclean kitchen to Deep clean; Back returns to it with its answer.
            Assert.Contains("> screen\n== Deep clean | Deep clean ==", output);
            Assert.Contains("> screen\n== Delivery | Delivery ==", output);
            Assert.EndsWith("== Deep clean | Deep clean ==\ntoolbar: Next\nWhat was cleaned?\n(menu_dots)\n<Tap to answer: Fryers>\n[ Back ]\n[ Exit ]\n",
                output.Substring(0, output.LastIndexOf("> quit", StringComparison.Ordinal)));
            // Each step is kept on the phone: the next launch resumes where this one stopped.
            Assert.Contains("> screen\n== Deep clean | Deep clean ==", phone.Run(Opening + "screen"));
        }

        [Fact]
        public void AStepThatFailsValidationStays()
        {
            using var phone = new Phone();
            var output = phone.Run(Opening + Kitchen(staff: "three") + "tap OK\nscreen");
            Assert.Contains("[Alert] Error: How many staff are on shift?: Specified value is not a valid integer [OK]", output);
            Assert.Contains("> screen\n== Kitchen | Kitchen ==", output);
        }

        [Fact]
        public void SaveAndExitThenResume()
        {
            using var phone = new Phone();
            var output = phone.Run(Opening + Kitchen() +
                "pick When did the delivery arrive? 2026-12-13\npick When did the delivery arrive? 7:30\ntap Exit\ntap Exit\nscreen");
            Assert.Contains("== Daily operations ==", output);
            Assert.Contains("• Opening checks | Changed today", output);
            var saved = OnServer(phone, "Opening checks");
            Assert.Contains("ProposedAnswer=\"2026-12-13T07:30:00\"", saved);
            Assert.Contains("<ProposedAnswer><![CDATA[3]]></ProposedAnswer>", saved);

            var resumed = phone.Run(Opening + "screen\ntap Back\nscreen");
            Assert.Contains("<When did the delivery arrive?: 12/13/2026>\n<When did the delivery arrive?: 7:30", resumed);
            Assert.Contains("<Tap to answer: 3>", resumed);
        }

        [Fact]
        public void SaveAndExitWithTheServerDownKeepsTheAnswersOnThePhone()
        {
            using var phone = new Phone();
            var output = phone.Run(Opening + Kitchen() + "offline\ntap Exit\ntap Exit\ntap Opening checks\nscreen");
            Assert.Contains("> screen\n== Delivery | Delivery ==", output);
        }

        [Fact]
        public void AnswerTheQuestionTypes()
        {
            using var phone = new Phone();
            var output = phone.Run(Closing + "tap Yes\ntype Takings counted by Sam\npick Date of the next delivery 2026-12-20\n" +
                "pick Time the alarm was set 21:30\ntap Start\ntap Stop\nscreen\ntap Exit\ntap Exit");
            // Information, computed and querystring questions show their text alone.
            Assert.Contains("\nSwitch off the lights\n(menu_dots)\nClosed by\n(menu_dots)\nShift report\n(menu_dots)\n[ Back ]", output);
            var saved = OnServer(phone, "Closing checks");
            Assert.Contains("Name=\"Doors locked\" IsLocked=\"False\" FlaggedForAdditionalComments=\"False\" ProposedAnswer=\"0\"", saved);
            Assert.Contains("<![CDATA[Sam]]>", saved);
            Assert.Contains("ProposedAnswer=\"2026-12-20T00:00:00\"", saved);
            Assert.Contains("ProposedAnswer=\"0001-01-01T21:30:00\"", saved);
            Assert.Matches("Name=\"Till count\".*?<ProposedAnswer><!\\[CDATA\\[\\d+\\.\\d\\]\\]>", saved);
        }

        [Fact]
        public void ScanABarcode()
        {
            using var phone = new Phone();
            var output = phone.Run(Closing + "tap Tap to scan\nscreen\nscan 5012345678900\ntap Tap to scan\nback\nscreen");
            Assert.Contains("> screen\n==  ==\n(camera: scanning for a barcode)", output);
            // Leaving the scanner without a scan keeps the code there was.
            Assert.Contains("<Scan the safe bag: 5012345678900>\n[ Tap to scan ]", output);
        }
    }
}
