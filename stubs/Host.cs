// Stand-in for the host dental CAD application's scanner framework, 3D viewer, configuration and
// dialogs, which load and drive the SNX plug-in. The host is not here: this is a plain replacement
// with only the members that the plug-in uses, so that it builds and runs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DentalBaseDotNet
{
    public struct Vec3
    {
        public double x, y, z;
        public static readonly Vec3 AxisZ = new Vec3(0.0, 0.0, 1.0);

        public Vec3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
        public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vec3 operator -(Vec3 a, Vec3 b) { return new Vec3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vec3 operator *(Vec3 a, double s) { return new Vec3(a.x * s, a.y * s, a.z * s); }
        public double Dot(Vec3 b) { return x * b.x + y * b.y + z * b.z; }
        public Vec3 Cross(Vec3 b) { return new Vec3(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x); }
    }

    /// <summary>Axis-aligned box; min above max on any axis means empty.</summary>
    public struct ABox3
    {
        public Vec3 min, max;

        public static ABox3 EmptyBox
        {
            get
            {
                ABox3 box;
                box.min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
                box.max = box.min * -1.0;
                return box;
            }
        }
        public bool IsEmpty { get { return min.x > max.x; } }

        public void ExtendBy(Vec3 p)
        {
            min = new Vec3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
            max = new Vec3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
        }
        public void ExtendBy(ABox3 box)
        {
            if (!box.IsEmpty)
            {
                ExtendBy(box.min);
                ExtendBy(box.max);
            }
        }
    }

    /// <summary>Oriented box: a center, three unit axes and the box's full length along each.</summary>
    public class OBox3
    {
        public Vec3 center;
        public Vec3[] axes = new Vec3[3];
        public double[] lengths = new double[3];

        public void ExtendAxisLengthOffset(double offset0, double offset1, double offset2)
        {
            lengths[0] += offset0;
            lengths[1] += offset1;
            lengths[2] += offset2;
        }
        public bool Contains(Vec3 p)
        {
            Vec3 d = p - center;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d.Dot(axes[i])) > lengths[i] / 2.0)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class UserBreakException : Exception
    {
        public UserBreakException() : base("The user broke the operation off") { }
    }
    public class TextObject { }
    public class ObjectPartInfo { }
    public class AsyncOperationWatchDog { }

    /// <summary>The host's 3D viewer, a renderer: here a plain control that draws only what its
    /// Paint handlers draw, and remembers the box it was zoomed to.</summary>
    public class Viewer : Control
    {
        public readonly List<ViewerObject> Objects = new List<ViewerObject>();
        public bool IdleMode;
        public ABox3 ShownBox = ABox3.EmptyBox;

        public void EnforceDrawLater() { Invalidate(); }
        public void EnforceDrawNow() { Refresh(); }
        public void ZoomToBox(ABox3 box)
        {
            ShownBox = box;
            Invalidate();
        }
        public void ZoomToFullScene()
        {
            ABox3 box = ABox3.EmptyBox;
            lock (Objects)
            {
                foreach (ViewerObject vobj in Objects)
                {
                    box.ExtendBy(vobj.BoundingBox);
                }
            }
            ZoomToBox(box);
        }
    }

    /// <summary>An object of the viewer: its vertices, placed by a 4x4 row-major Transform, and a
    /// backup stack of earlier vertices that the host's edits fill.</summary>
    public class ViewerObject : IDisposable
    {
        private readonly Viewer viewer;
        private readonly List<Vec3[]> backup = new List<Vec3[]>();
        private int backupLevel;
        public Vec3[] Vertices = new Vec3[0];
        public double[] Transform = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public ViewerObject(Viewer viewer)
        {
            this.viewer = viewer;
            if (viewer != null)
            {
                lock (viewer.Objects) { viewer.Objects.Add(this); }
            }
        }

        public int VertexCount { get { return Vertices.Length; } }

        public Vec3 WorldVertex(int i)
        {
            Vec3 v = Vertices[i];
            double[] t = Transform;
            return new Vec3(t[0] * v.x + t[1] * v.y + t[2] * v.z + t[3],
                            t[4] * v.x + t[5] * v.y + t[6] * v.z + t[7],
                            t[8] * v.x + t[9] * v.y + t[10] * v.z + t[11]);
        }

        public ABox3 BoundingBox
        {
            get
            {
                ABox3 box = ABox3.EmptyBox;
                for (int i = 0; i < Vertices.Length; i++)
                {
                    box.ExtendBy(WorldVertex(i));
                }
                return box;
            }
        }

        /// <summary>The box of the vertices with its third axis along the given unit axis and the
        /// other two in the plane across it.</summary>
        public OBox3 GetBoundingBoxO_XY(Vec3 axis)
        {
            Vec3 u = Math.Abs(axis.x) < 0.9 ? new Vec3(1.0, 0.0, 0.0) : new Vec3(0.0, 1.0, 0.0);
            u = u - axis * u.Dot(axis);
            u = u * (1.0 / Math.Sqrt(u.Dot(u)));
            OBox3 obox = new OBox3();
            obox.axes = new Vec3[] { u, axis.Cross(u), axis };
            for (int a = 0; a < 3; a++)
            {
                double lo = double.MaxValue, hi = double.MinValue;
                for (int i = 0; i < Vertices.Length; i++)
                {
                    double d = WorldVertex(i).Dot(obox.axes[a]);
                    lo = Math.Min(lo, d);
                    hi = Math.Max(hi, d);
                }
                obox.lengths[a] = hi - lo;
                obox.center = obox.center + obox.axes[a] * ((lo + hi) / 2.0);
            }
            return obox;
        }

        /// <summary>The host's edit of the vertices: the old ones go onto the backup stack.</summary>
        public void EditVertices(Vec3[] vertices)
        {
            backup.RemoveRange(backupLevel, backup.Count - backupLevel);
            backup.Add(Vertices);
            backupLevel = backup.Count;
            Vertices = vertices;
        }
        public int Backup_GetCount() { return backup.Count; }
        public void Backup_Undo()
        {
            if (backupLevel > 0)
            {
                Vertices = backup[--backupLevel];
            }
        }
        public void Backup_RemoveAll()
        {
            backup.Clear();
            backupLevel = 0;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (viewer != null)
            {
                lock (viewer.Objects) { viewer.Objects.Remove(this); }
            }
        }
    }
}

namespace DentalConfig
{
    public class TranslationTable : Dictionary<string, string>
    {
        /// <summary>The text for a key; a key without a translation stands for itself.</summary>
        public new string this[string key]
        {
            get
            {
                string text;
                return TryGetValue(key, out text) ? text : key;
            }
        }
    }
    public class ApplicationSettingsData
    {
        public string UserSettingsDirectory;
    }
    public static class ConfigBase
    {
        public static readonly TranslationTable Translation = new TranslationTable();
        public static readonly ApplicationSettingsData ApplicationSettings = new ApplicationSettingsData();
    }
}

namespace DentalBase
{
    public static class MultiMessageBox
    {
        /// <summary>Shows the text with one button per choice and returns the index of the button
        /// picked, or -1 when the dialog is closed without a pick.</summary>
        public static int Show(string text, List<string> choices)
        {
            int picked = -1;
            using (Form form = new Form())
            {
                FlowLayoutPanel panel = new FlowLayoutPanel();
                panel.Dock = DockStyle.Fill;
                panel.Controls.Add(new Label { Text = DentalConfig.ConfigBase.Translation[text], AutoSize = true });
                for (int i = 0; i < choices.Count; i++)
                {
                    int index = i;
                    Button button = new Button { Text = choices[i], AutoSize = true };
                    button.Click += delegate { picked = index; form.Close(); };
                    panel.Controls.Add(button);
                }
                form.Controls.Add(panel);
                form.ShowDialog();
            }
            return picked;
        }
    }
    public static class ErrorReporting
    {
        public static void HandleException(Exception exception)
        {
            Trace.WriteLine("Error: " + exception);
        }
    }
}

namespace DentalScanner
{
    using DentalBaseDotNet;

    public enum ScannerState { NoDevice, DeviceNotWorking, Ready, Scanning, Calibrating }
    public enum CalibrationState { NotPerformedYet, NoDevice, Calibrated }
    public enum ScannerType { SNX }
    public enum DevelopmentState { NotPublishedButUsed }

    public class DentalScanDescription
    {
        public Exception errorException;
    }
    public class DentalScannerException : Exception
    {
        public DentalScannerException(string message) : base(message) { }
        public DentalScannerException(string message, Exception inner) : base(message, inner) { }
    }
    public class DentalScannerSettingsProviderBase
    {
        public DentalScannerSettingsProviderBase() { }
    }

    /// <summary>The scanner plug-in as the host sees it.</summary>
    public abstract class DentalScannerBase : IDisposable
    {
        private static readonly Dictionary<Type, DentalScannerSettingsProviderBase> settings = new Dictionary<Type, DentalScannerSettingsProviderBase>();
        private bool isCameraPreviewActive;
        private int activeCamera;

        /// <summary>The viewer that the host hands in for the scanner to draw in.</summary>
        public Viewer ViewerForScannerRendering { get; set; }

        public event EventHandler DentalScannerStateChanged;
        public event Action<Exception, DentalScanDescription> DentalScannerError;
        public event Action<DentalScanDescription> DentalScannerScanFinished;
        public event Action<double> DentalScannerScanProgressChanged;

        public abstract int ScannerManagerVersion1Derived { get; }
        public abstract DevelopmentState ScannerDevelopmentState { get; }
        public abstract ScannerType ScannerType { get; }
        public abstract ScannerState State { get; }
        public abstract bool IsScannerPresent { get; }
        public abstract bool HasScanOrScanBackup { get; }
        public abstract bool NaturalTeethScanning { get; set; }
        public abstract bool IsAutoConnectSupported { get; }
        public abstract bool HasZAxisOrientation { get; }
        public abstract bool IsProgressEventSupported { get; }
        public abstract bool IsMeshingProgressSupported { get; }
        public abstract bool IsImpressionScanSupported { get; }
        public abstract bool IsRegionOfInterestSupported { get; }
        public abstract bool ScannerAllowUsingScanManagerInfo { get; }
        public abstract bool HasBrightness { get; }
        public abstract bool SupportsSingleScanFromCurrentView { get; }
        public abstract bool IsCameraPreviewAvailable { get; }
        public abstract bool IsContactPointScanningSupported { get; }
        public abstract bool ScannerDeliversTrianglePatchesInsteadOfPointClouds { get; }
        public abstract double ScanProgress { get; }
        public abstract double Brightness { set; }
        public abstract List<ViewerObject> CurrentRawModels { get; }

        public abstract bool Connect();
        public abstract bool Calibrate();
        public abstract bool StartScan(DentalScanDescription scanDescr);
        public abstract bool StopScan();
        public abstract bool PauseScan();
        public abstract bool RestoreScanBackup();
        public abstract bool SimulateScanningForDebugging();
        public abstract bool SetRegionOfInterestByPreviewScan(ViewerObject before, ViewerObject after);
        public abstract bool SetRegionOfInterestByPreviewScan(ViewerObject after);
        public abstract bool ClearRegionOfInterest();
        public abstract CalibrationState CalibrationCheck();
        protected abstract void OnIsCameraPreviewActiveSet(bool isCameraPreviewActive);
        protected abstract void OnActiveCameraSet(int cameraId);

        public bool IsCameraPreviewActive
        {
            get { return isCameraPreviewActive; }
            set
            {
                isCameraPreviewActive = value;
                OnIsCameraPreviewActiveSet(value);
            }
        }
        public int ActiveCamera
        {
            get { return activeCamera; }
            set
            {
                activeCamera = value;
                OnActiveCameraSet(value);
            }
        }
        /// <summary>The host lets the timer refresh the camera image while the preview is shown.</summary>
        public bool ViewerForScannerRendering_AllowsCameraImageUpdateByTimerNow { get { return isCameraPreviewActive; } }

        /// <summary>The plug-in's folder.</summary>
        public string ScannerDir { get { return Path.GetDirectoryName(GetType().Assembly.Location); } }

        public static T GetSettings<T>() where T : DentalScannerSettingsProviderBase, new()
        {
            lock (settings)
            {
                DentalScannerSettingsProviderBase found;
                if (!settings.TryGetValue(typeof(T), out found))
                {
                    found = new T();
                    settings[typeof(T)] = found;
                }
                return (T)found;
            }
        }

        protected void InvokeDentalScannerStateChanged()
        {
            EventHandler handler = DentalScannerStateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        protected void InvokeDentalScannerError(Exception exception, DentalScanDescription scanDescr)
        {
            Action<Exception, DentalScanDescription> handler = DentalScannerError;
            if (handler != null) handler(exception, scanDescr);
        }
        protected void InvokeDentalScannerScanFinished(DentalScanDescription scanDescr)
        {
            Action<DentalScanDescription> handler = DentalScannerScanFinished;
            if (handler != null) handler(scanDescr);
        }
        protected void InvokeDentalScannerScanProgressChanged(double progress)
        {
            Action<double> handler = DentalScannerScanProgressChanged;
            if (handler != null) handler(progress);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
