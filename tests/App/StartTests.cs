using System;
using System.IO;
using CalsaRo.Tests.Server;
using CalsaRo.Tests.SmartCore;
using Launcher;
using Xunit;

namespace CalsaRo.Tests.App
{
    /// <summary>
    /// The program as it starts here: the launcher's phone starts MainActivity through the Android
    /// stand-in, with the server stand-in on a free loopback port. MvvmCross and Forms are
    /// process-wide, so the app is launched once and the steps run in order.
    /// </summary>
    [Collection(SmartCoreDatabase.Name)]
    public class StartTests : ServerTest, IDisposable
    {
        [Fact]
        public void TheLoginPageRefusesAWrongPasswordAndSigningInShowsTheSideMenuAndTheStoresDashboard()
        {
            var phone = new Phone(Path.Combine(Dir, "phone"));
            phone.Start();
            Assert.Contains("== Sign in ==", phone.Screen());

            phone.Execute("type Group code demo");
            phone.Execute("type User name alice");
            phone.Execute("type Password wrong");
            Assert.Contains("Incorrect user name or password", phone.Execute("tap Sign in"));
            phone.Execute("tap OK");

            phone.Execute("type Password alice123");
            phone.Execute("tap Sign in");
            // The server stand-in has a newer version of the app, which the dashboard tells of first.
            phone.Execute("tap OK");
            var dashboard = phone.Screen();
            Assert.Contains("== High Street ==", dashboard);
            Assert.Contains("• Daily operations |", dashboard);
            phone.Execute("menu");
            Assert.Matches(@"-- side menu --\s+Alice Archer\s+High Street\s", phone.Screen());
        }

        public new void Dispose()
        {
            // The Android stand-in names the phone's files folder (deleted with Dir) as the personal folder.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", null);
            base.Dispose();
        }
    }
}
