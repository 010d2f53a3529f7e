/*
 * Checks SemanticVersion parsing and ordering, and App.HasSkippedVersion, which compares a version
 * with the last launch that VersionTracking records in its file. The file path is set to a new
 * temporary file, so each run starts with no launch history.
 */
using System;
using System.IO;
using Cosmos.CalsaRo.Core;
using Xamarin.Essentials;
using Xunit;
using XFormsApp = Cosmos.CalsaRo.Renderers.XForms.App;

namespace CalsaRo.Tests.App
{
    public class VersionTests
    {
        [Fact]
        public void VersionsParseInEveryPlatformFormAndCompareFieldByField()
        {
            var ios = new SemanticVersion("2.3.1(57)");
            Assert.Equal(new[] { 2, 3, 1, 57 }, new[] { ios.Major, ios.Minor, ios.Patch, ios.Build });
            Assert.Equal("2.3.1 (57)", ios.ToString());
            Assert.Equal(0, new SemanticVersion(ios.ToString()).CompareTo(ios));
            // Only the build differs here, and 56 is below 57.
            Assert.True(new SemanticVersion("2.3.1.56").CompareTo(ios) < 0);
            // Fields compare as numbers, so minor 10 beats 9.
            Assert.True(new SemanticVersion("2.10").CompareTo(new SemanticVersion("2.9.9")) > 0);
            Assert.Throws<FormatException>(() => new SemanticVersion("2.x.1"));
        }

        [Fact]
        public void AVersionCountsAsSkippedOnlyWhenTheLastLaunchWasBelowIt()
        {
            VersionTracking.FilePath = Path.Combine(Path.GetTempPath(), "calsaro-versions-" + Guid.NewGuid());
            VersionTracking.SetAppVersion("2.0.0", "60");
            // With no earlier launch recorded, no version counts as skipped.
            Assert.False(XFormsApp.HasSkippedVersion("1.9.6"));

            // An earlier launch of 1.9.0 build 50 is written first, and SetAppVersion is called
            // again so it reads that history.
            File.WriteAllLines(VersionTracking.FilePath, new[] { "1.9.0", "50" });
            VersionTracking.SetAppVersion("2.0.0", "60");
            // 1.9.6 lies above the last launch, 1.9.0, and below 2.0.0, so it was skipped; 1.9.0
            // itself was not. Text that does not parse gives false rather than an exception.
            Assert.True(XFormsApp.HasSkippedVersion("1.9.6"));
            Assert.False(XFormsApp.HasSkippedVersion("1.9.0"));
            Assert.False(XFormsApp.HasSkippedVersion("not a version"));
            File.Delete(VersionTracking.FilePath);
        }
    }
}
