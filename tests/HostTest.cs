/*
 * Gives each test a fresh temporary settings folder and points the shared static settings at it.
 * It hands a Viewer to a new plugin and records state, error and finished events in the order they
 * arrive. Parallel test runs are turned off because the settings object and the scan-file
 * environment variable are process-wide. Dispose frees the plugin and the Viewer, clears that
 * variable and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConfig;
using DentalScanner;
using DentalScannerSNX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DentalScannerSNX.Tests
{
    /// <summary>Does the host's part for each test: a settings folder, a Viewer handed to a new
    /// DentalScannerSNX, and the scanner's events written down as they come.</summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// A new GUID per test keeps the folders of separate tests apart.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "snx-test-" + Guid.NewGuid().ToString("N"));
        protected readonly Viewer Viewer = new Viewer { Width = 64, Height = 48 };
        protected readonly DentalScannerSNX Plugin = new DentalScannerSNX();
        protected readonly List<string> Events = new List<string>();

        protected static DentalScannerSettingsProviderSNX Settings { get { return DentalScannerSNX.ScannerSettings; } }
        protected string SettingsDir { get { return Path.Combine(Dir, "DentalScannerSNX"); } }

        protected HostTest()
        {
            Directory.CreateDirectory(Dir);
            ConfigBase.ApplicationSettings.UserSettingsDirectory = Dir;
            // The settings are static, so each test resets the fields an earlier test may have
            // changed.
            Settings.DentalScanner_SNX_LocalConfigurationDirectory = "DentalScannerSNX";
            Settings.IdenticaPnlPath = Path.Combine(Dir, "Pnl");
            Settings.DentalScanner_SNX_DoThreadScan = true;
            // Reading Handle creates the Viewer's window handle before the plugin receives the
            // Viewer.
            IntPtr handle = Viewer.Handle;
            Plugin.ViewerForScannerRendering = Viewer;
            // Events are added under a lock because, with threaded scans, handlers may run off the
            // test thread.
            Plugin.DentalScannerStateChanged += delegate { lock (Events) Events.Add("state " + Plugin.State); };
            Plugin.DentalScannerError += (ex, d) => { lock (Events) Events.Add("error"); };
            Plugin.DentalScannerScanFinished += d => { lock (Events) Events.Add("finished"); };
        }

        /// <summary>
        /// Pumps window messages every 10 ms for up to 20 seconds, then asserts the condition so
        /// that a timeout fails the test.
        /// </summary>
        protected void PumpUntil(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        protected static void SetField(object o, string name, object value)
        {
            // GetField returns null for an unknown name, which makes SetValue throw
            // NullReferenceException.
            o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
        }

        public void Dispose()
        {
            Plugin.Dispose();
            Viewer.Dispose();
            Environment.SetEnvironmentVariable(snx.Module1.ScanFileVariable, null);
            Directory.Delete(Dir, true);
        }
    }
}
