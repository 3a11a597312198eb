/*
 * Checks the plugin's fixed self-description and the scan-progress arithmetic, driving progress by
 * calling the callbacks directly. Without steps, progress is the position over the upper bound,
 * capped at 1. With steps, the finished-step count is clamped to the step count before the current
 * step's fraction is added.
 */
using System.Collections.Generic;
using DentalScanner;
using Xunit;

namespace DentalScannerSNX.Tests
{
    public class DescribeTests : HostTest
    {
        [Fact]
        public void DescribesItselfAndItsSettings()
        {
            Assert.Equal(ScannerType.SNX, Plugin.ScannerType);
            Assert.Equal(3, Plugin.ScannerManagerVersion1Derived);
            Assert.Equal(DevelopmentState.NotPublishedButUsed, Plugin.ScannerDevelopmentState);
            Assert.True(Plugin.IsRegionOfInterestSupported && Plugin.HasBrightness && Plugin.IsCameraPreviewAvailable);
            Assert.False(Plugin.NaturalTeethScanning);
            Assert.Same(Settings, DentalScannerSNX.ScannerSettings);
            Assert.Equal("rxds_12L.clbpreset", Settings.DentalScanner_SNX_CalibFileName);
        }

        [Fact]
        public void WithoutConnectThereIsNoDevice()
        {
            Assert.False(Plugin.IsScannerPresent);
            Assert.Equal(ScannerState.NoDevice, Plugin.State);
            Assert.Equal(CalibrationState.NoDevice, Plugin.CalibrationCheck());
        }

        [Fact]
        public void ProgressIsTheStepFractionWithoutSteps()
        {
            List<double> reported = new List<double>();
            Plugin.DentalScannerScanProgressChanged += reported.Add;
            // Each setter call reports once. Setting the upper bound reports 0, and an upper bound
            // of 0 gives 0 rather than NaN or infinity.
            Plugin._snxProgressIndicatorSetUpper(200);
            Plugin._snxProgressIndicatorSetPos(50);
            Assert.Equal(0.25, Plugin.ScanProgress);
            // A position of 250 out of 200 is capped at 1.0.
            Plugin._snxProgressIndicatorSetPos(250);
            Assert.Equal(1.0, Plugin.ScanProgress);
            Plugin._snxProgressIndicatorSetUpper(0);
            Assert.Equal(new double[] { 0.0, 0.25, 1.0, 0.0 }, reported);
        }

        [Fact]
        public void ProgressCountsFinishedStepsClamped()
        {
            // The step counters are private, so the test sets them by reflection.
            SetField(Plugin, "_snxStepCount", 3);
            SetField(Plugin, "_snxStepCountDone", 1);
            Plugin._snxProgressIndicatorSetUpper(200);
            Plugin._snxProgressIndicatorSetPos(50);
            // One step done plus 50/200 of the current step gives 1.25 out of 3 steps.
            Assert.Equal(1.25 / 3, Plugin.ScanProgress, 12);
            SetField(Plugin, "_snxStepCountDone", 5);
            Plugin._snxProgressIndicatorSetPos(50);
            // A done count of five is clamped to three, so the total is 3.25/3, which exceeds 1;
            // only the done count is clamped, not the result.
            Assert.Equal(3.25 / 3, Plugin.ScanProgress, 12);
            SetField(Plugin, "_snxStepCountDone", -1);
            Plugin._snxProgressIndicatorSetPos(50);
            // A negative done count is clamped to zero.
            Assert.Equal(0.25 / 3, Plugin.ScanProgress, 12);
        }
    }
}
