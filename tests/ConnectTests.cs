/*
 * Tests the SNX plugin's connection. Connect copies the calibration preset and .pnl files into the
 * settings folder without replacing a newer copy already there, and the preset decides the
 * calibration state. Other tests read the Viewer's top-left pixel to check how brightness, the
 * active camera and the preview switch change the shown image. Each test starts from the fresh
 * folder, Viewer and plugin that HostTest builds.
 */
using System;
using System.Drawing;
using System.IO;
using DentalScanner;
using Xunit;

namespace DentalScannerSNX.Tests
{
    public class ConnectTests : HostTest
    {
        [Fact]
        public void ConnectGathersCalibrationFilesAndLoadsThePreset()
        {
            // The finally deletes this folder even when an assertion fails, since
            // WithoutThePresetTheCalibrationIsNotPerformed expects no preset here and HostTest
            // only deletes Dir.
            string calibFiles = Path.Combine(Plugin.ScannerDir, "SNXCalibFiles");
            Directory.CreateDirectory(calibFiles);
            // b.pnl sits in a subfolder, so Connect must search below IdenticaPnlPath, yet the
            // file still lands directly in the settings folder.
            Directory.CreateDirectory(Path.Combine(Settings.IdenticaPnlPath, "sub"));
            Directory.CreateDirectory(SettingsDir);
            try
            {
                File.WriteAllText(Path.Combine(calibFiles, "rxds_12L.clbpreset"), "preset");
                File.WriteAllText(Path.Combine(calibFiles, "a.pnl"), "from scanner dir");
                File.WriteAllText(Path.Combine(Settings.IdenticaPnlPath, "sub", "b.pnl"), "from documents");
                File.WriteAllText(Path.Combine(SettingsDir, "a.pnl"), "newer copy");
                // Dated a day ahead, this copy must survive Connect even though the scanner folder
                // holds an a.pnl of the same name.
                File.SetLastWriteTimeUtc(Path.Combine(SettingsDir, "a.pnl"), DateTime.UtcNow.AddDays(1));

                Assert.True(Plugin.Connect());
                Assert.Equal(ScannerState.Ready, Plugin.State);
                Assert.Contains("state Ready", Events);
                Assert.Equal(CalibrationState.Calibrated, Plugin.CalibrationCheck());
                Assert.Equal("preset", File.ReadAllText(Path.Combine(SettingsDir, "rxds_12L.clbpreset")));
                Assert.Equal("from documents", File.ReadAllText(Path.Combine(SettingsDir, "b.pnl")));
                Assert.Equal("newer copy", File.ReadAllText(Path.Combine(SettingsDir, "a.pnl")));
            }
            finally
            {
                Directory.Delete(calibFiles, true);
            }
        }

        [Fact]
        public void WithoutThePresetTheCalibrationIsNotPerformed()
        {
            Assert.True(Plugin.Connect());
            Assert.Equal(CalibrationState.NotPerformedYet, Plugin.CalibrationCheck());
        }

        [Fact]
        public void ConnectFailsWithoutASettingsFolderName()
        {
            // Assert.Throws matches the exact type, so Connect must throw Exception itself, not a
            // subclass of it.
            Settings.DentalScanner_SNX_LocalConfigurationDirectory = "";
            Assert.Throws<Exception>(() => Plugin.Connect());
        }

        /// <summary>
        /// Renders the whole Viewer and returns its top-left pixel, which the tests take as the
        /// color of the preview or of the background.
        /// </summary>
        private Color Shown()
        {
            using (Bitmap bitmap = new Bitmap(Viewer.Width, Viewer.Height))
            {
                Viewer.DrawToBitmap(bitmap, new Rectangle(0, 0, Viewer.Width, Viewer.Height));
                return bitmap.GetPixel(0, 0);
            }
        }

        [Fact]
        public void BrightnessGoesToTheDeviceInPercent()
        {
            Plugin.Connect();
            Plugin.IsCameraPreviewActive = true;
            // The device's camera image shows its brightness percentage as red, 255 at 100.
            Plugin.Brightness = 0.425;
            // 0.425 becomes 43 percent and 0.424 becomes 42, so integer division gives red 109 and
            // 107. Values above 1 and NaN both give 255, and negative values give 0.
            Assert.Equal(43 * 255 / 100, Shown().R);
            Plugin.Brightness = 0.424;
            Assert.Equal(42 * 255 / 100, Shown().R);
            Plugin.Brightness = 1.5;
            Assert.Equal(255, Shown().R);
            Plugin.Brightness = double.NaN;
            Assert.Equal(255, Shown().R);
            Plugin.Brightness = -0.2;
            Assert.Equal(0, Shown().R);
        }

        [Fact]
        public void ThePreviewShowsTheActiveCamerasImage()
        {
            Plugin.Connect();
            Plugin.Brightness = 1.0;
            // Taken with the preview off, so it can be compared once the preview is switched off
            // again.
            Color background = Shown();
            Plugin.IsCameraPreviewActive = true;
            Assert.Equal(Color.FromArgb(255, 0, 0), Shown());
            // The input timer wakes the idle viewer to draw a fresh image.
            Viewer.IdleMode = true;
            // PumpUntil fails the test if the timer does not clear IdleMode within 20 seconds.
            PumpUntil(() => !Viewer.IdleMode);
            Plugin.ActiveCamera = 1;
            // Camera 1 adds green 85 while red still follows brightness, as the next check with
            // brightness 0 shows.
            Assert.Equal(Color.FromArgb(255, 85, 0), Shown());
            Plugin.Brightness = 0.0;
            Assert.Equal(Color.FromArgb(0, 85, 0), Shown());
            Plugin.IsCameraPreviewActive = false;
            Assert.Equal(background, Shown());
        }

        [Fact]
        public void DisposeFreesTheDevice()
        {
            Plugin.Connect();
            Plugin.Dispose();
            // After Dispose, both reports match those of a plugin that was never connected.
            Assert.Equal(ScannerState.NoDevice, Plugin.State);
            Assert.Equal(CalibrationState.NoDevice, Plugin.CalibrationCheck());
        }
    }
}
