/*
 * Checks DSAPIVersion.IsNewerThan, the comparison of major, minor, patch and build in turn, and
 * the dotted form that ToString produces.
 */
using Xunit;

namespace Intel.DS.CameraCalibrator.Tests
{
    public class VersionTests
    {
        private static CameraCalibratorDLL.DSAPIVersion Version(uint major, uint minor, uint patch, uint build)
        {
            return new CameraCalibratorDLL.DSAPIVersion() { major = major, minor = minor, patch = patch, build = build };
        }

        /// <summary>
        /// The rule that decides at start-up whether a camera-library update is mandatory.
        /// </summary>
        [Fact]
        public void IsNewerThanComparesMajorMinorPatchBuildInTurn()
        {
            var current = Version(2, 5, 3, 100);

            Assert.True(Version(3, 0, 0, 0).IsNewerThan(current));
            Assert.True(Version(2, 6, 0, 0).IsNewerThan(current));
            Assert.True(Version(2, 5, 4, 0).IsNewerThan(current));
            Assert.True(Version(2, 5, 3, 101).IsNewerThan(current));

            // Equal versions are not newer; each later false case lowers one field while setting
            // the fields after it high, showing those cannot outweigh it.
            Assert.False(Version(2, 5, 3, 100).IsNewerThan(current));
            Assert.False(Version(1, 9, 9, 999).IsNewerThan(current));
            Assert.False(Version(2, 4, 9, 999).IsNewerThan(current));
            Assert.False(Version(2, 5, 2, 999).IsNewerThan(current));
            Assert.False(Version(2, 5, 3, 99).IsNewerThan(current));

            Assert.Equal("2.5.3.100", current.ToString());
        }
    }
}
