/*
 * Checks that a fresh Phone shows the sign-in page, with its user name field, before any other
 * command.
 */
using Xunit;

namespace CalsaRo.Tests.Jobs
{
    public class LaunchTests
    {
        [Fact]
        public void TheAppStartsOnTheLoginPage()
        {
            using var phone = new Phone();
            var output = phone.Run("screen");
            Assert.Contains("== Sign in ==", output);
            Assert.Contains("<User name:", output);
        }
    }
}
