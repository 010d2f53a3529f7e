/*
 * Times SessionManager with real sleeps against a short SessionDuration and counts
 * OnSessionExpired raises. Calls to ExtendSession every 100 ms keep a 500 ms session alive, and
 * once left idle it expires only once. EndTrackSession straight after StartTrackSession stops any
 * expiry.
 */
using System;
using System.Threading;
using Cosmos.CalsaRo.Renderers.XForms;
using Xunit;

namespace CalsaRo.Tests.App
{
    public class SessionManagerTests
    {
        [Fact]
        public void TheSessionExpiresOnceWhenIdleAndUserActivityPutsItOff()
        {
            var session = new SessionManager { SessionDuration = TimeSpan.FromMilliseconds(500) };
            var expiries = 0;
            // The count is read on the test thread, so the handler increments it with Interlocked.
            session.OnSessionExpired += (s, e) => Interlocked.Increment(ref expiries);

            session.StartTrackSession();
            for (var i = 0; i < 8; i++)
            {
                Thread.Sleep(100);
                session.ExtendSession();
            }
            Assert.Equal(0, expiries);

            Thread.Sleep(1500);
            Assert.Equal(1, expiries);
            // After expiry, an extension does not start a new session: 800 ms, longer than the 500
            // ms duration, passes with no second raise.
            session.ExtendSession();
            Thread.Sleep(800);
            Assert.Equal(1, expiries);
        }

        [Fact]
        public void EndingTrackingStopsTheExpiry()
        {
            var session = new SessionManager { SessionDuration = TimeSpan.FromMilliseconds(200) };
            var expired = false;
            session.OnSessionExpired += (s, e) => expired = true;

            session.StartTrackSession();
            session.EndTrackSession();
            Thread.Sleep(600);

            Assert.False(expired);
        }
    }
}
