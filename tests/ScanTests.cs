/*
 * Tests scanning against a device whose points come from a text file. SeeGrid writes a 5 x 5 grid
 * and names the file in the scan-file environment variable. Scan starts a scan and pumps messages
 * until a new finished event arrives. The tests check that each scan adds a raw model, that the
 * region of interest filters points and repeated scans align, that StopScan ends as a user break,
 * and that an empty scan reports an error. They also check that a backup restores edits and that
 * Dispose clears everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DentalBaseDotNet;
using DentalScanner;
using Xunit;

namespace DentalScannerSNX.Tests
{
    public class ScanTests : HostTest
    {
        /// <summary>Makes the device see a 5 x 5 grid of points at z = 0, moved by dx along x.</summary>
        private void SeeGrid(double dx)
        {
            string fileName = Path.Combine(Dir, "grid" + dx + ".txt");
            List<string> lines = new List<string>();
            // Each line holds x, y and z separated by spaces, so dx = 10 puts x at 10 to 14.
            for (int x = 0; x < 5; x++)
                for (int y = 0; y < 5; y++)
                    lines.Add((x + dx) + " " + y + " 0");
            File.WriteAllLines(fileName, lines);
            Environment.SetEnvironmentVariable(snx.Module1.ScanFileVariable, fileName);
        }

        private DentalScanDescription Scan()
        {
            // Counting earlier finished events lets a second Scan in the same test wait for its
            // own.
            int finished = Events.FindAll(e => e == "finished").Count;
            DentalScanDescription scanDescr = new DentalScanDescription();
            Assert.True(Plugin.StartScan(scanDescr));
            PumpUntil(() => { lock (Events) return Events.FindAll(e => e == "finished").Count > finished; });
            return scanDescr;
        }

        [Fact]
        public void AScanJoinsTheRawModels()
        {
            SeeGrid(0);
            Plugin.Connect();
            List<double> progress = new List<double>();
            Plugin.DentalScannerScanProgressChanged += p => { lock (progress) progress.Add(p); };
            Assert.Null(Scan().errorException);
            List<ViewerObject> models = Plugin.CurrentRawModels;
            Assert.Equal(25, Assert.Single(models).VertexCount);
            // CurrentRawModels hands out a separate list, so clearing it leaves the plugin's model
            // in place.
            models.Clear();
            Assert.Single(Plugin.CurrentRawModels);
            Assert.Equal(1.0, Plugin.ScanProgress);
            Assert.Equal(1.0, progress[progress.Count - 1]);
            Assert.Equal(ScannerState.Ready, Plugin.State);
            // Connect reports Ready, then the scan goes from Scanning back to Ready before
            // finished is raised.
            Assert.Equal(new[] { "state Ready", "state Scanning", "state Ready", "finished" }, Events);
        }

        [Fact]
        public void TheRegionOfInterestKeepsThePointsInside()
        {
            SeeGrid(0);
            Plugin.Connect();
            ViewerObject preview = new ViewerObject(null);
            preview.Vertices = new[] { new Vec3(0, 0, 0), new Vec3(1, 1, 0) };
            Plugin.SetRegionOfInterestByPreviewScan(preview);
            // Only grid points with x and y from 0 to 2 fall inside the widened box, so 3 x 3 = 9
            // of the 25 points are kept.
            Scan();
            // The box of 0..1 widened by 3 reaches from -1.5 to 2.5.
            Assert.Equal(9, Plugin.CurrentRawModels[0].VertexCount);
            Plugin.ClearRegionOfInterest();
            Scan();
            // With the region cleared, all 25 points stay, and the second scan is appended at
            // index 1.
            Assert.Equal(25, Plugin.CurrentRawModels[1].VertexCount);
        }

        [Fact]
        public void ScansOfTheSameObjectEndAligned()
        {
            // This test runs without threaded scanning; Scan still waits for the finished event.
            Settings.DentalScanner_SNX_DoThreadScan = false;
            Plugin.Connect();
            SeeGrid(0);
            Scan();
            SeeGrid(10);
            Scan();
            ABox3 box = Plugin.CurrentModelScanBox;
            // The grid moved by 10 ends on top of the first grid at 0 to 4, and rounding to 9
            // places absorbs tiny leftover differences.
            Assert.Equal(new[] { 0.0, 0, 0, 4, 4, 0 }, Array.ConvertAll(new[] { box.min.x, box.min.y, box.min.z, box.max.x, box.max.y, box.max.z }, v => Math.Round(v, 9)));
            Plugin.ZoomToScans();
            Assert.Equal(box, Viewer.ShownBox);
        }

        [Fact]
        public void StopScanEndsARunningScanAsAUserBreak()
        {
            // With no scan running, StopScan still returns true.
            Assert.True(Plugin.StopScan());
            SeeGrid(0);
            Plugin.Connect();
            DentalScanDescription scanDescr = new DentalScanDescription();
            Assert.True(Plugin.StartScan(scanDescr));
            // A second StartScan is refused while a scan is running.
            Assert.False(Plugin.StartScan(new DentalScanDescription()));
            Assert.True(Plugin.StopScan());
            Assert.Equal(ScannerState.Ready, Plugin.State);
            PumpUntil(() => Events.Contains("finished"));
            // A stopped scan reports UserBreakException in its description, raises no error event
            // and keeps no raw model.
            Assert.IsType<UserBreakException>(scanDescr.errorException);
            Assert.DoesNotContain("error", Events);
            Assert.Empty(Plugin.CurrentRawModels);
        }

        [Fact]
        public void AScanOfNothingIsAnError()
        {
            // Before Connect there is no device, so StartScan returns false.
            Assert.False(Plugin.StartScan(new DentalScanDescription()));
            Plugin.Connect();
            // No scan file is named here, so the scan fails with IOException, and the error event
            // comes before the state returns to Ready.
            Assert.IsType<IOException>(Scan().errorException);
            Assert.Equal(new[] { "state Ready", "state Scanning", "error", "state Ready", "finished" }, Events);
        }

        [Fact]
        public void RestoreScanBackupUndoesEveryEdit()
        {
            Assert.False(Plugin.HasScanOrScanBackup);
            Assert.False(Plugin.RestoreScanBackup());
            SeeGrid(0);
            Plugin.Connect();
            Scan();
            Scan();
            foreach (ViewerObject scan in Plugin.CurrentRawModels)
            {
                // Each scan gets two edits, and a single restore must undo both.
                scan.EditVertices(new Vec3[1]);
                scan.EditVertices(new Vec3[0]);
            }
            Assert.True(Plugin.HasScanOrScanBackup);
            Assert.True(Plugin.RestoreScanBackup());
            Assert.All(Plugin.CurrentRawModels, scan => Assert.Equal(25, scan.VertexCount));
            // One restore uses up the backup, yet the remaining scans keep HasScanOrScanBackup
            // true.
            Assert.False(Plugin.RestoreScanBackup());
            Assert.True(Plugin.HasScanOrScanBackup);
        }

        [Fact]
        public void DisposeFreesTheScans()
        {
            SeeGrid(0);
            Plugin.Connect();
            Scan();
            Plugin.Dispose();
            // Dispose removes the scans from the Viewer as well as from the plugin.
            Assert.Empty(Viewer.Objects);
            Assert.Empty(Plugin.CurrentRawModels);
            Assert.Equal(ScannerState.NoDevice, Plugin.State);
        }
    }
}
