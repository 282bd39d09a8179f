/*
 * Tests the camera library wrapper against a real camera: the start-up version check, a health
 * check cycle and the error state after a call on a destroyed library. RunHealthCheck drives a
 * dynamic calibration run step by step and returns whether calibration was found to be needed. The
 * cycle test relies on call order: a fresh capture needs calibration, applying the dynamic result
 * clears that need, and restoring factory calibration brings it back.
 */
using Xunit;

namespace Intel.DS.CameraCalibrator.Tests
{
    /// <summary>
    /// The camera library's state is process-wide, so these run one at a time (xunit.runner.json).
    /// </summary>
    public class CameraTests
    {
        /// <summary>
        /// Steps dynamic calibration as the health check page's timer does, until done.
        /// </summary>
        private static bool RunHealthCheck()
        {
            Assert.True(CameraCalibratorDLL.dsInitDynamicCalibration());
            // The 10000-step cap turns a run that never reports done into a test failure instead
            // of a hang.
            for (var step = 0; step < 10000; step++)
            {
                bool done, calibrationNeeded;
                Assert.True(CameraCalibratorDLL.dsDoDynamicCalibration(out done, out calibrationNeeded));
                if (done)
                {
                    // calibrationNeeded is read only once done is true, so it is the verdict of
                    // the whole run.
                    return calibrationNeeded;
                }
            }
            throw new Xunit.Sdk.XunitException("the calibration run never finished");
        }

        [Fact]
        public void StartUpLibraryCheckFindsTheExpectedVersion()
        {
            CameraCalibratorDLL.DSAPIVersion expected, actual;

            // checkDsApiDll reports both the version the wrapper expects and the one it found, and
            // the two must match.
            Assert.True(CameraCalibratorDLL.checkDsApiDll(out expected, out actual));
            Assert.Equal(expected, actual);
        }

        [Fact]
        public void HealthCheckThenApplyThenFactoryDefaults()
        {
            Assert.True(CameraCalibratorDLL.dsInit());
            Assert.True(CameraCalibratorDLL.dsStartCapture(false));
            Assert.True(RunHealthCheck());

            Assert.True(CameraCalibratorDLL.dsApplyDynamicCalibration());
            Assert.False(RunHealthCheck());

            Assert.True(CameraCalibratorDLL.dsApplyFactoryCalibration());
            Assert.True(RunHealthCheck());
        }

        [Fact]
        public void StartingCaptureAfterDestroyReportsAnInvalidCall()
        {
            Assert.True(CameraCalibratorDLL.dsDestroy());

            // With the library destroyed, starting capture must fail and leave an API-level DS
            // error, a DS_INVALID_CALL status and a non-empty description.
            Assert.False(CameraCalibratorDLL.dsStartCapture(false));
            Assert.Equal(CameraCalibratorDLL.APIStatus.API_DS_ERROR, CameraCalibratorDLL.getLastAPIStatus());
            Assert.Equal(CameraCalibratorDLL.DSStatus.DS_INVALID_CALL, CameraCalibratorDLL.getLastDSStatus());
            Assert.NotEmpty(CameraCalibratorDLL.getLastErrorDescriptionString());
        }
    }
}
