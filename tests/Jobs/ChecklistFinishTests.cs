/*
 * Drives the scripted Phone through comments, photos, included child checklists and finishing. It
 * then checks the transcript Run returns, the server's request log and the XML of each checklist
 * given by Finished. A script has one command per line: tap and type act on the screen and screen
 * prints it. Offline, online, photo and permission change what the phone meets next. The constants
 * give shared openings that tests extend.
 */
using System;
using System.IO;
using Xunit;

namespace CalsaRo.Tests.Jobs
{
    /// <summary>
    /// A question's comment and photo, included (child) checklists, finishing and sending (jobs 18,
    /// 19, 20, 21). "Opening checks" ends with a step that includes one "Unit check"; a chiller
    /// above 5 °C e-mails the manager. "Weekly unit audit" includes two unit checks.
    /// </summary>
    public class ChecklistFinishTests
    {
        /// <summary>
        /// Signs in and opens "Closing checks", leaving the phone on its first question.
        /// </summary>
        const string Closing = Phone.SignIn + "tap Daily operations\ntap Closing checks\n";
        /// <summary>
        /// Answers the first steps and enters 8 for the chiller, above the 5 °C limit, so finishing
        /// later activates the e-mail. It stops on the step that includes the unit check.
        /// </summary>
        const string OpeningToUnits = Phone.SignIn + "tap Daily operations\ntap Opening checks\n" +
            "tap Yes\ntype How many staff are on shift? 3\ntap Next\ntype Tap for manual entry 8\ntap Next\n";
        /// <summary>
        /// Answers a unit check's questions and taps Next on its last step, which finishes the
        /// child.
        /// </summary>
        const string UnitCheck = "type Tap for manual entry 3\ntap Yes\ntap Next\n";

        static string Picture()
        {
            // A unique name in the temp folder keeps tests from sharing a file. The 69-byte length
            // reappears in the "(picture, 69 bytes)" assertions.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg");
            File.WriteAllBytes(path, new byte[69]);
            return path;
        }

        [Fact]
        public void CommentOnAQuestion()
        {
            using var phone = new Phone();
            var output = phone.Run(Closing + "tap menu_dots\ntap Comments\ntype Tap to add comments Back door sticks\ntap Save\n" +
                                   "screen\ntap menu_dots_filled\ntap Comments\nscreen");
            // Once a comment is saved, the question's menu icon changes from menu_dots to
            // menu_dots_filled.
            Assert.Contains("Are all doors locked?\n(menu_dots_filled)\n", output);
            Assert.Contains("== Comments ==\ntoolbar: Save\n<Tap to add comments: Back door sticks>", output);
        }

        [Fact]
        public void PhotosOnAQuestion()
        {
            using var phone = new Phone();
            var picture = Picture();
            // The photo command supplies the file the camera returns for the next Take photo.
            var output = phone.Run(Closing + $"photo {picture}\ntap menu_dots\ntap Take photo\ntap menu_dots_filled\ntap View photo\nscreen\n" +
                                   "tap Close\ntap Exit\ntap Exit");
            Assert.Contains("== View photo ==\ntoolbar: Close\n(picture, 69 bytes)", output);
            // Saved with the checklist, it comes with it to another phone, and is deleted there.
            output = phone.Run(Closing + "tap menu_dots_filled\ntap View photo\nscreen\ntap Close\ntap menu_dots_filled\ntap Delete photo\nscreen", true);
            Assert.Contains("(picture, 69 bytes)", output);
            // Only the last screen, after Delete photo, is searched, since earlier screens still
            // show the filled icon.
            Assert.Contains("Are all doors locked?\n(menu_dots)\n", output.Substring(output.LastIndexOf("> screen")));
            File.Delete(picture);
        }

        [Fact]
        public void PhotoPermissionRefused()
        {
            using var phone = new Phone();
            var picture = Picture();
            // With permission refused, the alert is dismissed and no photo is attached, so the
            // icon stays menu_dots.
            var output = phone.Run(Closing + $"permission denied\nphoto {picture}\ntap menu_dots\ntap Take photo\ntap OK\nscreen");
            Assert.Contains("[Alert] Permission denied [OK]", output);
            Assert.Contains("Are all doors locked?\n(menu_dots)\n", output);
            File.Delete(picture);
        }

        [Fact]
        public void IncludedChecklists()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "tap Audits\ntap Weekly unit audit\ntap Walk-in fridge\ntap Yes\ntap Exit\ntap Exit\nscreen\n" +
                                   "tap Walk-in fridge\ntype Tap for manual entry 3\ntap Next\nscreen\n" +
                                   "tap Chest freezer\ntype Tap for manual entry -18\ntap No\ntap Next\nscreen");
            // Left part-way it is in progress; resumed and finished, its parent shows it finished.
            Assert.Matches("## Available\n• Chest freezer.*\n## In progress\n• Walk-in fridge", output);
            Assert.Matches("## Available\n• Chest freezer.*\n## Finished\n• Walk-in fridge", output);
            Assert.Contains("Weekly unit audit\nThe checklist has been sent", output);
            // Each child arrives with its answers, and the parent with each child's result.
            var sent = phone.Finished();
            // Each child is finished on its own and the parent after them, so three checklists are
            // sent: sent[0] and sent[1] are the children, sent[2] the parent.
            Assert.Equal(3, sent.Count);
            Assert.Matches(@"POST \S+/checklists/live/included/[0-9a-f-]+/finish ", phone.ServerLog);
            // SelectedIndex 0 is the Yes tapped in the fridge check; 1 is the No tapped in the
            // freezer check.
            Assert.Matches("IsFinished=\"True\".*<Answer><!\\[CDATA\\[3.0\\]\\]>.*SelectedIndex=\"0\"", sent[0]);
            Assert.Matches("IsFinished=\"True\".*<Answer><!\\[CDATA\\[-18.0\\]\\]>.*SelectedIndex=\"1\"", sent[1]);
            Assert.Matches("Text=\"Walk-in fridge\" Status=\"2\"[^>]*><ReportedResult [^>]*TotalNumberOfQuestionsAnswered=\"2\"", sent[2]);
            // The parent records each child with Status 2 and its ReportedResult. The freezer's No
            // is its one failed question.
            Assert.Matches("Text=\"Chest freezer\" Status=\"2\"[^>]*><ReportedResult [^>]*NumberOfQuestionsFailed=\"1\"[^>]*TotalNumberOfQuestionsAnswered=\"2\"", sent[2]);
        }

        [Fact]
        public void AChildStartedOfflineIsSentWithItsParent()
        {
            using var phone = new Phone();
            var output = phone.Run(OpeningToUnits + "offline\ntap Unit check\nonline\n" + UnitCheck + "screen");
            Assert.Contains("Opening checks\nThe checklist has been sent", output);
            // A child opened while offline is finished through the finishoffline route, not
            // finish.
            Assert.Matches(@"POST \S+/checklists/live/included/[0-9a-f-]+/finishoffline ", phone.ServerLog);
        }

        [Fact]
        public void FinishAndSend()
        {
            using var phone = new Phone();
            var output = phone.Run(OpeningToUnits + "tap Unit check\n" + UnitCheck + "screen\ntap Done\nscreen");
            Assert.Contains("== Finished ==\ntoolbar: Done\n(checklist_done)\nFinished\nOpening checks\nThe checklist has been sent\n" +
                            "• (if_Contact) | E-mail | The results will be e-mailed | Subject: Chiller too warm at High Street\n" +
                            "• (checklist_retest) | Follow-up | A follow-up checklist will be created | Name | Chiller follow-up | Available | ", output);
            // The parent's own finish uses the live route with a query string, unlike the included
            // routes.
            Assert.Matches(@"POST \S+/checklists/live/[0-9a-f-]+/finish\?", phone.ServerLog);
            // The unit check's answer, given on its last step, and the chiller's activated e-mail reach the server.
            var sent = phone.Finished();
            Assert.Matches("IsFinished=\"True\".*<Answer><!\\[CDATA\\[3.0\\]\\]>", sent[0]);
            // The lazy ".*?" ties the 8.0 answer to the first Answer after the Chiller temp name.
            Assert.Matches("IsFinished=\"True\".*Name=\"Chiller temp\".*?<Answer><!\\[CDATA\\[8.0\\]\\]>", sent[1]);
            Assert.Matches("<SendCommunicationResult [^>]*Activated=\"True\"", sent[1]);
            // Done on the finished page goes back to the list, where the checklist (once a day) has gone.
            var list = output.Substring(output.LastIndexOf("> screen"));
            Assert.Contains("== Daily operations ==", list);
            Assert.DoesNotContain("Opening checks", list);
        }

        [Fact]
        public void ServerDownWhileSendingKeepsItUnsent()
        {
            using var phone = new Phone();
            phone.Run(Closing);
            phone.StopServer();
            var output = phone.Run("type Password alice123\ntap Sign in\ntap Daily operations\ntap Closing checks\n" +
                                   "tap Yes\ntype Takings counted by Sam\ntap Next\nscreen\ntap Done\nscreen");
            // With the server stopped after the first run, the second run's finish cannot reach
            // it. The checklist is kept and counted as unsent.
            Assert.Contains("Closing checks\nSending failed. It will be retried later.", output);
            Assert.Contains("1\nUnsent\n", output);
        }
    }
}
