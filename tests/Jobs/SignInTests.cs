using System.Text.RegularExpressions;
using Xunit;

namespace CalsaRo.Tests.Jobs
{
    /// <summary>
    /// Signing in and what goes with the session: jobs 2, 3, 4 and 27 to 32 (job 1: LaunchTests).
    /// </summary>
    public class SignInTests
    {
        [Fact]
        public void SignInWithUserNameAndPassword()
        {
            using var phone = new Phone();
            var output = phone.Run("type Group code demo\ntype User name alice\ntype Password wrong\ntap Sign in\ntap OK\n" +
                                   "type Password alice123\ntap Sign in\ntap OK\nscreen");
            Assert.Contains("> tap Sign in\n[Alert] Error: Incorrect user name or password [OK]", output);
            Assert.Contains("== High Street ==\ntoolbar: (menu) | Refresh\n• Daily operations | 5 | Available", output);
        }

        [Fact]
        public void WithTheServerOutOfReachTheLastSignInsPasswordStillSignsIn()
        {
            using var phone = new Phone();
            phone.Run(Phone.SignIn);
            var output = phone.Run("offline\ntype Password wrong\ntap Sign in\ntap OK\ntype Password alice123\ntap Sign in\nscreen");
            Assert.Contains("> tap Sign in\n[Alert] Error: There was a problem signing in. Please try again. [OK]", output);
            Assert.Contains("== High Street ==\ntoolbar: (menu) | Refresh\n• Daily operations | (if_offline_warning) |", output);
        }

        [Fact]
        public void SignInWithSingleSignOn()
        {
            using var phone = new Phone();
            // Blank fields sign in with the group's single sign-on page; cancelling it is an error.
            var output = phone.Run("type Group code sso\ntap Sign in\ntap Sign in with single sign-on\ntap Cancel\ntap OK\n" +
                                   "tap Sign in with single sign-on\ntype User name alice\ntype Password alice123\ntap Sign in\ntap OK\nscreen\n" +
                                   "menu\ntap Sign out\nscreen");
            Assert.Contains("> tap Cancel\n[Alert] Error: Unable to sign in [OK]", output);
            Assert.Contains("== High Street ==\ntoolbar: (menu) | Refresh\n• Daily operations |", output);
            // Signing out returns to the single sign-on page.
            Assert.Contains("> tap Sign out\n> screen\n==  ==\ntoolbar: Privacy policy | Preferences\n(logo_brandm8)\n[ Sign in with single sign-on ]", output);
            // The next launch opens on the single sign-on page.
            Assert.Contains("[ Sign in with single sign-on ]", phone.Run("screen"));
        }

        [Fact]
        public void OpenTheHomeScreenAfterSignIn()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "menu\nscreen");
            // The side menu shows the user and the store; temperature monitoring is there because
            // the group's config asks for it.
            Assert.Contains("== High Street ==\ntoolbar: (menu) | Refresh\n-- side menu --\nAlice Archer\nHigh Street\n", output);
            Assert.Contains("| Temperature monitoring\n", output);
            Assert.Contains("-- end of side menu --\n• Daily operations | 5 | Available | 0 | In progress | 2 | Action required\n", output);
        }

        [Fact]
        public void SideMenu()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "menu\nscreen\ntap Help\nscreen\nmenu\ntap Change location\nscreen\nback\nmenu\ntap Home\nscreen");
            Assert.Matches(@"• \(ic_home_white\) \| Home\n.*Temperature monitoring\n• Extras\n.*Help\n.*Sign out\n2\.2\.0 \(220\)\n-- end of side menu --", output);
            Assert.Contains("> tap Help\n> screen\n==  ==\ntoolbar: (menu)\n[ E-mail support ]", output);
            Assert.Contains("> tap Change location\n> screen\n== Select location ==", output);
            Assert.Contains("> tap Home\n> screen\n== High Street ==", output);
        }

        [Fact]
        public void SignOut()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "menu\ntap Sign out\nscreen\ntype Password alice123\ntap Sign in\nscreen");
            // The group code is kept (and hidden) and the user name filled in.
            Assert.Contains("> tap Sign out\n> screen\n== Sign in ==\ntoolbar: Privacy policy | Preferences\n(logo_brandm8)\n<User name: alice>\n<Password: >", output);
            Assert.Contains("> screen\n== High Street ==\ntoolbar: (menu) | Refresh\n• Daily operations | 5 | Available | 0 | In progress | 2 | Action required\n• Audits | 1 | Available | 0 | In progress\n", output);
        }

        [Fact]
        public void PushRegistration()
        {
            using var phone = new Phone();
            phone.Run("token device-1\n" + Phone.SignIn + "menu\ntap Change location\ntap All locations\ntap Harbour Road");
            Assert.Contains("Push device device-1: user 42, group demo, store 2, platform 1", phone.ServerLog);
            // Once for the user at sign-in, then at each store the user works at.
            Assert.Single(Regex.Matches(phone.ServerLog, @"Request starting HTTP/1\.1 POST \S+/v1/groups/demo/pushdevices/register "));
            Assert.Equal(2, Regex.Matches(phone.ServerLog, @"Request starting HTTP/1\.1 POST \S+/v1/groups/demo/pushdevices/storeregister ").Count);
        }

        [Fact]
        public void AppUpdateCheck()
        {
            using var phone = new Phone();
            var output = phone.Run(Phone.SignIn + "menu\ntap Home\nscreen");
            // The server has a newer version: told once a run of the app.
            Assert.Single(Regex.Matches(output, @"\[Alert\] Update available: A new version is available in Google Play \[OK\]"));
        }

        [Fact]
        public void Settings()
        {
            using var phone = new Phone();
            var output = phone.Run("tap Preferences\nscreen\npick Temperature scale Fahrenheit\ntap Close\nrestrict group_code sso\nrestrict use_sso true\nhome\ntap Preferences\nscreen\ntap Close\n" +
                                   "screen\ntap Sign in\nscreen\ntap Privacy policy\nscreen");
            // The preference defaults, then what device management set.
            Assert.Contains("<Group code: >\nUse single sign-on\n<Use single sign-on: off>\nProbe type\n<Probe type: Bluetooth probe>\n" +
                            "Keep the probe connected\n<Keep the probe connected: off>", output);
            Assert.Contains("<Group code: sso>\nUse single sign-on\n<Use single sign-on: on>", output);
            Assert.Contains("Temperature scale\n<Temperature scale: Fahrenheit>", output);
            // The group code is set, so the login page hides it; signing in goes to single sign-on.
            Assert.Contains("> screen\n== Sign in ==\ntoolbar: Privacy policy | Preferences\n(logo_brandm8)\n<User name: >", output);
            Assert.Contains("> tap Sign in\n> screen\n==  ==\ntoolbar: Privacy policy | Preferences\n(logo_brandm8)\n[ Sign in with single sign-on ]", output);
            Assert.Contains("== Privacy policy ==\ntoolbar: Close\n(web page https://www.policy-portal.example/privacy-policy)", output);
        }
    }

    /// <summary>
    /// Job 29, the idle timeout, in group "kiosk", whose config ends a session after a minute
    /// without a touch. Each test waits out that minute, so they run in classes of their own, side
    /// by side.
    /// </summary>
    public class IdleTimeoutTests
    {
        internal const string SignIn = "type Group code kiosk\ntype User name alice\ntype Password alice123\ntap Sign in\ntap OK\n";

        [Fact]
        public void IdleTimeoutSignsOutAndATouchPutsItOff()
        {
            using var phone = new Phone();
            var output = phone.Run(SignIn + "wait 30\nmenu\nwait 45\nscreen\nwait 25\nscreen");
            Assert.Contains("> wait 45\n> screen\n== High Street ==", output);
            Assert.Contains("> wait 25\n[Loading] Signed out after a period of inactivity\n> screen\n== Sign in ==", output);
        }
    }

    public class IdleTimeoutInAChecklistTests
    {
        [Fact]
        public void IdleTimeoutInAChecklistSavesItAndSignsOut()
        {
            using var phone = new Phone();
            var output = phone.Run(IdleTimeoutTests.SignIn + "tap Daily operations\ntap Opening checks\ntap Yes\nwait 65\nscreen\n" +
                                   "type Password alice123\ntap Sign in\ntap Daily operations\ntap Opening checks\nscreen");
            Assert.Contains("> wait 65\n[Loading] Signed out after a period of inactivity\n> screen\n== Sign in ==", output);
            Assert.Contains("(ic_radio_button_checked", output);
        }
    }
}
