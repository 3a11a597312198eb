/*
 * Defines the SNX scanner's settings defaults and part of the scanner driver, which wraps a native
 * scanner pointer and reports state, progress, brightness, region of interest and calibration
 * state to the DentalScannerBase framework. Progress comes in as a position and an upper bound
 * through the _snxProgressIndicator setters, is combined with a step count in _snxProgress,
 * stored, and raised as an event. Calibration files are gathered from the Identica install folder
 * found in the registry, from the SNXCalibFiles folder under ScannerDir and from the configured
 * IdenticaPnlPath, then copied into the user settings directory, where GetPnlFilePath offers them
 * for selection. A 100 ms timer bound to the rendering viewer schedules camera-preview redraws.
 * Scanner and nested-object disposal both route their finaliser and dispose paths into one shared
 * cleanup method before calling the base Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalScanner;
using Microsoft.Win32;
using snx;

namespace DentalScannerSNX
{
    /// <summary>
    /// Settings holder whose public fields get their defaults in the constructor; the scanner reads
    /// it through the static ScannerSettings property, which calls GetSettings.
    /// </summary>
    public class DentalScannerSettingsProviderSNX : DentalScannerSettingsProviderBase
    {
        /// <summary>
        /// Relative values are placed under ConfigBase.ApplicationSettings.UserSettingsDirectory by
        /// GetUserSettingsDir, and an empty value makes that method throw.
        /// </summary>
        public string DentalScanner_SNX_LocalConfigurationDirectory;
        public string DentalScanner_SNX_CalibFileName;
        public bool DentalScanner_SNX_UseSensorPanelForAxisCalibration;
        public bool DentalScanner_SNX_AddScanAlwaysGlobalAlign;
        public bool DentalScanner_SNX_UseAPITriangulation;
        public bool DentalScanner_SNX_UsePTriangulation;
        public bool DentalScanner_SNX_UseAPITriangulation_VolumeMerge;
        public int DentalScanner_SNX_UseAPITriangulation_Resolution;
        public int DentalScanner_SNX_UseAPITriangulation_Decimation;
        public bool DentalScanner_SNX_AlwaysDoSecondAlignAllBeforeTriangulation;
        public bool DentalScanner_SNX_DoAPIBackupAndFreeMemory;
        public bool DentalScanner_SNX_DoExocadPostAlignment;
        public bool DentalScanner_SNX_DoThreadScan;
        public bool DentalScanner_SNX_UsePreregisteredFilename;
        /// <summary>
        /// The %MyDocuments% token is replaced with the Personal special folder in
        /// CopyPnlFilesToAppData, and that folder is then searched recursively for calibration
        /// files.
        /// </summary>
        public string IdenticaPnlPath;


        /// <summary>
        /// Runs the base constructor first and then sets each SNX field to its default.
        /// </summary>
        public DentalScannerSettingsProviderSNX():base()
        {
            DentalScanner_SNX_LocalConfigurationDirectory = "DentalScannerSNX";
            DentalScanner_SNX_CalibFileName = "rxds_12L.clbpreset";
            DentalScanner_SNX_UseSensorPanelForAxisCalibration = false;
            DentalScanner_SNX_AddScanAlwaysGlobalAlign = false;

            DentalScanner_SNX_UseAPITriangulation = false;
            DentalScanner_SNX_UsePTriangulation = true;
            DentalScanner_SNX_UseAPITriangulation_VolumeMerge = true;
            DentalScanner_SNX_UseAPITriangulation_Resolution = 1;
            DentalScanner_SNX_UseAPITriangulation_Decimation = 0;
	        DentalScanner_SNX_AlwaysDoSecondAlignAllBeforeTriangulation = true;
            DentalScanner_SNX_DoAPIBackupAndFreeMemory = false;
            DentalScanner_SNX_DoExocadPostAlignment = false;
            DentalScanner_SNX_DoThreadScan = true;
            DentalScanner_SNX_UsePreregisteredFilename = false;
            // The token must stay spelled exactly %MyDocuments%, because CopyPnlFilesToAppData
            // does a plain string replace on it.
            IdenticaPnlPath = "%MyDocuments%\\Medit\\Identica v2.0\\IdenticaScan\\Pnl";
        }
    }
    public partial class DentalScannerSNX : DentalScannerBase
    {

        public partial class SingleScan : ViewerObject
        {
            public int indexInPatchCollection;
	        public bool isInGlobalSearch;
	        /// <summary>
	        /// Native pointer that stays null from construction until other code assigns it.
	        /// </summary>
	        public unsafe PointSearch* pSearch;
	

            unsafe public SingleScan(Viewer viewer)
                : base(viewer)
            {
                pSearch = null;
            }

            /// <summary>
            /// The finaliser path runs the same cleanup as the dispose path, so both routes release
            /// the same resources.
            /// </summary>
            private void CleanUp_OnCall_SingleScanFinalise()
            {
                CleanUp_OnCall_SingleScanDispose();
            }

            /// <summary>
            /// When disposing is true, the cleanup runs and base.Dispose(true) follows in the
            /// finally block even if the cleanup throws. The return inside try still lets that
            /// finally run, and it keeps the non-disposing branch below from running a second time.
            /// </summary>
            [HandleProcessCorruptedStateExceptions]
            protected override unsafe void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try
                    {
                        CleanUp_OnCall_SingleScanFinalise();
                        return;
                    }
                    finally
                    {
                        base.Dispose(true);
                    }
                }
                try
                {
                    CleanUp_OnCall_SingleScanDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }

        }
        /// <summary>
        /// Holds an oriented box and an optional viewer object for the scan's region of interest.
        /// SetRegionOfInterestByPreviewScan fills only the box, so vobj stays null there.
        /// </summary>
        public class RegionOfInterestObject : IDisposable
        {
            public ViewerObject vobj;
	        public DentalBaseDotNet.OBox3 box;

            public RegionOfInterestObject()
            {
            }

            private void CleanUp_OnCall_RegionOfInterestFinalise()
            {
                CleanUp_OnCall_RegionOfInterestDispose();
            }
            /// <summary>
            /// Copies the field to a local, disposes it and then nulls the field, so a repeated
            /// call finds null and disposes nothing twice.
            /// </summary>
            private void CleanUp_OnCall_RegionOfInterestDispose()
            {
                ViewerObject vobj = this.vobj;
                if (vobj != null)
                {
                    vobj.Dispose();
                }
                this.vobj = null;
            }

            /// <summary>
            /// Both branches run the same cleanup, so finaliser and explicit disposal behave the
            /// same.
            /// </summary>
            [HandleProcessCorruptedStateExceptions]
            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    CleanUp_OnCall_RegionOfInterestDispose();
                    return;
                }
                else
                {
                    CleanUp_OnCall_RegionOfInterestDispose();
                    return;
                }
            }
            /// <summary>
            /// Suppresses finalisation after the explicit cleanup, so the object is not cleaned up
            /// again from the finaliser.
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        private int m_AlignAllPointCloudsForPointCloudsDone;
        private RegionOfInterestObject roi;
        /// <summary>
        /// StopScan sets this to true and then waits for m_AsyncScanRunning to become null.
        /// </summary>
        private bool m_KillDoAsync;
        /// <summary>
        /// Non-null while an asynchronous scan runs. StopScan polls it and DoAsyncScanFinished
        /// receives the same kind of description.
        /// </summary>
        private DentalScanDescription m_AsyncScanRunning;
        unsafe private aq* pImages;
        unsafe private TextureDescriptor* pCameraTexDesc;
        /// <summary>
        /// Setting this to DateTime.MinValue makes the time since it exceed 300 ms, so the next
        /// input-timer tick redraws the camera view.
        /// </summary>
        private DateTime timeOfLastCameraUpdate;
        /// <summary>
        /// Total number of steps in the current operation. When it is zero or less, _snxProgress
        /// reports the position fraction alone.
        /// </summary>
        private int _snxStepCount;
        private int _snxStepCountDone;
        /// <summary>
        /// _snxUpper and _snxPos are the upper bound and current position from the progress
        /// indicator, combined in _snxProgress.
        /// </summary>
        private int _snxUpper;
        private int _snxPos;
        /// <summary>
        /// Last value computed by _snxProgress and returned by ScanProgress.
        /// </summary>
        private double m_scanProgress;
        /// <summary>
        /// Holds NaN until the Brightness setter accepts a value. It stores the unscaled input, not
        /// the percent sent to the device.
        /// </summary>
        private double m_lastSetBrightness;
        /// <summary>
        /// Native scanner handle. When it is null, State reports NoDevice and IsScannerPresent is
        /// false.
        /// </summary>
        unsafe private Scanner* m_pScanner;
        private ScannerState m_State;
        unsafe private PointSearch* m_pPostRegistrationPointSearch;
        unsafe private PatchCollection* m_pPatchCollection;
        unsafe private snxProgressIndicatorAdaptor* m_psnxProgressIndicatorAdaptor;
        /// <summary>
        /// Scans of the current model. The field is readonly and the constructor creates the list
        /// before anything else runs.
        /// </summary>
        private readonly List<SingleScan> m_currentModelScans;
        private TextObject debugObject;

        /// <summary>
        /// Created on the first StartInputTimer call and reused after that.
        /// </summary>
        private System.Timers.Timer m_InputTimer;
        /// <summary>
        /// Starts as NotPerformedYet. CalibrationCheck returns it only while a scanner is present.
        /// </summary>
        private CalibrationState m_CalibrationState;

        /// <summary>
        /// Fixed value 3 reported to the scanner manager.
        /// </summary>
        public override int ScannerManagerVersion1Derived
        {
            get
            {
                return 3;
            }
        }
        public override DevelopmentState ScannerDevelopmentState
        {
            get
            {
                return DevelopmentState.NotPublishedButUsed;
            }
        }

        /// <summary>
        /// The finally block disposes only when an exception left initSuccess false before its
        /// assignment. On the normal path the scanner pointer is null and brightness is NaN.
        /// </summary>
        unsafe public DentalScannerSNX()
            : base()
        {
            m_currentModelScans = new List<SingleScan>();
            bool initSuccess = false;
            try
            {
                m_lastSetBrightness = double.NaN;
                m_CalibrationState = CalibrationState.NotPerformedYet;
                m_pScanner = null;
                initSuccess = true;
            }
            finally
            {
                if (!initSuccess)
                {
                    Dispose(true);
                }
            }
        }

        private void CleanUp_OnCall_DentalScannerFinalise()
        {
            CleanUp_OnCall_DentalScannerDispose();
        }

        /// <summary>
        /// Both cleanup paths end in DestroyScannerInterfaceIfNecessary.
        /// </summary>
        private void CleanUp_OnCall_DentalScannerDispose()
        {
            DestroyScannerInterfaceIfNecessary();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool RestoreScanBackup()
        {
            if (m_currentModelScans.Count == 0)
            {
                return false;
            }
            bool retVal = false;
            foreach (ViewerObject vobj in m_currentModelScans)
            {
                int i = 0;
                // The count is read once before the undos, so every entry is undone even where an
                // undo lowers the count.
                int backupCount = vobj.Backup_GetCount();
                if (0 < backupCount)
                {
                    retVal = true;
                    do
                    {
                        vobj.Backup_Undo();
                        i++;
                    } while (i < backupCount);
                }
                // Runs even when the scan had no backups, so each scan leaves with an empty backup
                // list.
                vobj.Backup_RemoveAll();
            }
            // Undoing backups changes the scans, so their matrices are brought back in line with
            // the patch collection afterwards.
            SyncCurrentScanMatricesFromPatchCollection();
            return retVal;
        }

        public override bool HasScanOrScanBackup
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                if (m_currentModelScans.Count == 0)
                {
                    return false;
                }
                foreach (ViewerObject vobj in m_currentModelScans)
                {
                    if (vobj.VertexCount > 0)
                    {
                        return true;
                    }
                }
                foreach (ViewerObject vobj in m_currentModelScans)
                {
                    if (vobj.Backup_GetCount() > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool SimulateScanningForDebugging()
        {
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool StopScan()
        {
            if (m_AsyncScanRunning != null)
            {
                m_KillDoAsync = true;
                int retryCount = 0;
                while (true)
                {
                    Thread.Sleep(500);
                    retryCount++;
                    if (retryCount > 30)
                        return false;
                    if (m_AsyncScanRunning == null)
                        break;
                }
                // Clearing the step count makes _snxProgress treat later progress as a single
                // step.
                _snxStepCount = 0;
                m_State = ScannerState.Ready;
                InvokeDentalScannerStateChanged();
            }
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool PauseScan()
        {
            return false;
        }

        unsafe public override bool IsScannerPresent
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Requires both a non-null handle and a true result from Module1.up for that
                // handle.
                return m_pScanner != null && Module1.up(m_pScanner);
            }
        }

        unsafe public override ScannerState State
        {
            get
            {
                Scanner* pScanner = m_pScanner;
                if (pScanner == null)
                {
                    m_State = ScannerState.NoDevice;
                    return ScannerState.NoDevice;
                }
                else
                {
                    if (!Module1.up(pScanner))
                    {
                        m_State = ScannerState.DeviceNotWorking;
                        return ScannerState.DeviceNotWorking;
                    }
                    else
                    {
                        return m_State;
                    }
                }
            }
        }

        /// <summary>
        /// Always false. The setter ignores the value.
        /// </summary>
        public override bool NaturalTeethScanning
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return false;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
            }
        }

        public override ScannerType ScannerType
        {
            get
            {
                return ScannerType.SNX;
            }
        }

        public override bool IsAutoConnectSupported
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        public override bool HasZAxisOrientation
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        public override bool IsProgressEventSupported
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        public override bool IsMeshingProgressSupported
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        public override bool IsImpressionScanSupported
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        public override double ScanProgress
        {
            get
            {
                return m_scanProgress;
            }
        }

        public override bool IsRegionOfInterestSupported
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }
        public override bool ScannerAllowUsingScanManagerInfo
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool SetRegionOfInterestByPreviewScan(DentalBaseDotNet.ViewerObject before, DentalBaseDotNet.ViewerObject after)
        {
            ClearRegionOfInterest();
            if (after != null && after.VertexCount > 0)
            {

                roi = new RegionOfInterestObject();
                roi.box = after.GetBoundingBoxO_XY(DentalBaseDotNet.Vec3.AxisZ);
                roi.box.ExtendAxisLengthOffset(3.0, 3.0, 30.0);
            }
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool SetRegionOfInterestByPreviewScan(DentalBaseDotNet.ViewerObject after)
        {
            return SetRegionOfInterestByPreviewScan(null, after);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool ClearRegionOfInterest()
        {
            if (roi != null)
            {
                roi.Dispose();
            }
            roi = null;
            return true;
        }

        //----------------------------------------------
        // 检查校准状态功能
        //----------------------------------------------
        public override DentalScanner.CalibrationState CalibrationCheck()
        {
            if (!IsScannerPresent)
            {
                return CalibrationState.NoDevice;
            }
            return m_CalibrationState;
        }

        /// <summary>
        /// Each setter stores its value and recomputes progress at once, so the event fires for
        /// every position or bound update.
        /// </summary>
        public void _snxProgressIndicatorSetPos(int pos)
        {
            _snxPos = pos;
            _snxProgress();

        }
        public void _snxProgressIndicatorSetUpper(int upper)
        {
            _snxUpper = upper;
            _snxProgress();

        }
        /// <summary>
        /// The fraction is pos/upper, which is 0 when upper ≤ 0 and 1 when pos ≥ upper. With steps,
        /// it becomes (done + fraction)/total, with done clamped to 0..total. Example: upper 200
        /// and pos 50 give 0.25; with 4 steps and 2 done, this gives (2+0.25)/4 = 0.5625. When done
        /// equals total and the fraction is above zero, the result can exceed 1.
        /// </summary>
        public void _snxProgress()
        {
            int upper = _snxUpper;
            double p;
            if (upper <= 0)
            {
                p = 0.0;
            }
            else
            {
                int pos = _snxPos;
                if (upper <= pos)
                {
                    p = 1.0;
                }
                else
                {
                    p = (double)pos / upper;
                }
            }
            int stepsTotal = _snxStepCount;
            if (stepsTotal > 0)
            {
                int stepsDone = _snxStepCountDone;
                int stepsDoneClamped;
                if (stepsDone < 0)
                {
                    stepsDoneClamped = 0;
                }
                else if (stepsDone <= stepsTotal)
                {
                    stepsDoneClamped = stepsDone;
                }
                else
                {
                    stepsDoneClamped = stepsTotal;
                }
                p = (stepsDoneClamped + p) / stepsTotal;
            }
            m_scanProgress = p;
            InvokeDentalScannerScanProgressChanged(p);
        }
		public override List<ViewerObject> CurrentRawModels
        {
            get
            {
				 List<ViewerObject> retVal = new  List<ViewerObject>();
				foreach (SingleScan vobj in m_currentModelScans){
					retVal.Add(vobj);
				}
				
                return retVal;
            }
        }
        //----------------------------------------------
        // 设置亮度
        //----------------------------------------------
        unsafe public override double Brightness
        {
            set
            {
                if (!double.IsNaN(value))
                {
                    Scanner* pScanner = m_pScanner;
                    if (pScanner != null && Module1.up(pScanner))
                    {
                        m_lastSetBrightness = value;
                        double scaled = value * 100.0;
                        double ceiling = Math.Ceiling(scaled);
                        double floor = Math.Floor(scaled);
                        double nearest;
                        // Picks floor only when it is strictly closer. An exact half has equal
                        // distances, so it takes ceiling.
                        if (ceiling - scaled > scaled - floor)
                        {
                            nearest = floor;
                        }
                        else
                        {
                            nearest = ceiling;
                        }
                        int rounded = (int)nearest;
                        int percent;
                        if (rounded < 0)
                        {
                            percent = 0;
                        }
                        else if (rounded <= 100)
                        {
                            percent = rounded;
                        }
                        else
                        {
                            percent = 100;
                        }
                        Trace.WriteLine("DentalScannerSNX::Brightness=" + percent);
                        Module1.ut(m_pScanner, percent);
                        // Forces the next timer tick to refresh the camera view after the
                        // brightness change.
                        timeOfLastCameraUpdate = DateTime.MinValue;
                        if (base.ViewerForScannerRendering != null)
                        {
                            base.ViewerForScannerRendering.EnforceDrawNow();
                        }
                    }
                }
            }
        }
        public override bool HasBrightness
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        public override bool SupportsSingleScanFromCurrentView
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        public override bool IsCameraPreviewAvailable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        public override bool IsContactPointScanningSupported
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Union of all scan bounding boxes. It returns ABox3.EmptyBox when there are no scans.
        /// </summary>
        public DentalBaseDotNet.ABox3 CurrentModelScanBox
        {
            get
            {
                DentalBaseDotNet.ABox3 aBox = DentalBaseDotNet.ABox3.EmptyBox;
                foreach (SingleScan scan in m_currentModelScans)
                {
                    aBox.ExtendBy(scan.BoundingBox);
                }
                return aBox;
            }
        }

        /// <summary>
        /// Needs ViewerForScannerRendering to be non-null, since it is used without a check.
        /// ZoomToBox is followed by ZoomToFullScene.
        /// </summary>
        public void ZoomToScans()
        {
            DentalBaseDotNet.ABox3 aBox = CurrentModelScanBox;
            base.ViewerForScannerRendering.ZoomToBox(aBox);
            base.ViewerForScannerRendering.ZoomToFullScene();
        }

        public override bool ScannerDeliversTrianglePatchesInsteadOfPointClouds
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }
        public static DentalScannerSettingsProviderSNX ScannerSettings
        {
            get
            {
                return GetSettings<DentalScannerSettingsProviderSNX>();
            }
        }

        /// <summary>
        /// Resets the refresh timestamp, fetches a camera image only when the preview is switched
        /// on, and redraws if a viewer exists.
        /// </summary>
        protected override void OnIsCameraPreviewActiveSet([MarshalAs(UnmanagedType.U1)] bool isCameraPreviewActive)
        {
            timeOfLastCameraUpdate = DateTime.MinValue;
            if (isCameraPreviewActive)
            {
                ForceCameraImageUpdate(false);
            }
            if (base.ViewerForScannerRendering != null)
            {
                base.ViewerForScannerRendering.EnforceDrawNow();
            }
        }

        /// <summary>
        /// Same refresh sequence as the preview toggle, but the camera image is fetched only while
        /// the preview is active.
        /// </summary>
        protected override void OnActiveCameraSet(int cameraId)
        {
            timeOfLastCameraUpdate = DateTime.MinValue;
            if (IsCameraPreviewActive)
            {
                ForceCameraImageUpdate(false);
            }
            if (base.ViewerForScannerRendering != null)
            {
                base.ViewerForScannerRendering.EnforceDrawNow();
            }
        }
        private void TriangulateModel(DentalBaseDotNet.ViewerObject model, double edgeLength, double maxCloseHoleLength, DentalBaseDotNet.AsyncOperationWatchDog watchDog)
        {
        }

        /// <summary>
        /// Convenience overload that passes false to the one-argument AlignAllPointClouds.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool AlignAllPointClouds()
        {
            return AlignAllPointClouds(false);
        }

        /// <summary>
        /// Lists the .pnl files in the user settings directory and appends "Other PNL File" and
        /// "Cancel". With two files, indices 0 and 1 pick a file, 2 opens a file dialog and 3
        /// cancels. A picked file in the dialog is copied into the settings directory, overwriting
        /// any existing copy, and its new path is returned. Cancel, or closing the dialog without a
        /// file, sets the state to Ready and returns an empty string.
        /// </summary>
        private string GetPnlFilePath()
        {
            string strResult = null;
            List<string> pnlFiles = new List<string>();
            string settingsDir = GetUserSettingsDir();
            if (!(string.IsNullOrEmpty(settingsDir) || !Directory.Exists(settingsDir)))
            {
                pnlFiles.AddRange(Directory.GetFiles(settingsDir, "*.pnl"));
            }
            List<string> choices = new List<string>();
            foreach (string pnlFile in pnlFiles)
            {
                choices.Add(Path.GetFileNameWithoutExtension(pnlFile));
            }
            choices.Add(ConfigBase.Translation["Other PNL File"]);
            choices.Add(ConfigBase.Translation["Cancel"]);
            strResult = "";
            int choice = MultiMessageBox.Show("DentalScanner.SNX.Calibration.SelectPanelCalibFile", choices);
            // The index of the "Other" entry equals pnlFiles.Count, because the file names come
            // first in the choice list.
            if (choice == pnlFiles.Count)
            {
                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
                dialog.DefaultExt = ".pnl";
                dialog.Filter = "Calibration files (.pnl)|*.pnl";
                // ShowDialog returns a nullable bool, so only an explicit true counts as a chosen
                // file.
                if (dialog.ShowDialog() == true)
                {
                    try
                    {
                        string destFileName = Path.Combine(settingsDir, Path.GetFileName(dialog.FileName));
                        File.Copy(dialog.FileName, destFileName, true);
                        // Normal attributes drop read-only and similar flags copied from the
                        // source, so a later overwrite of this file can succeed.
                        File.SetAttributes(destFileName, FileAttributes.Normal);
                        strResult = destFileName;
                    }
                    catch (Exception)
                    {
                        // Any copy or attribute failure becomes a DentalScannerException naming
                        // both the source file and the settings directory.
                        throw new DentalScannerException("Couldn't copy '" + dialog.FileName + "' file to '" + settingsDir + "'");
                    }
                }
                else
                {
                    m_State = ScannerState.Ready;
                    return "";
                }
            }
            else if (choice == (pnlFiles.Count + 1))
            {
                m_State = ScannerState.Ready;
                return "";
            }
            else
            {
                strResult = pnlFiles[choice];
            }
            return strResult;
        }

        /// <summary>
        /// Searches the native uninstall key first and tries the Wow6432Node view only when that
        /// search yields an empty string.
        /// </summary>
        private string GetIdenticaInstallPath()
        {
            string path = GetIdenticaInstallPathFromRegistry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

            if (path == string.Empty)
            {
                path = GetIdenticaInstallPathFromRegistry(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            }
            return path;
        }
        private string GetIdenticaInstallPathFromRegistry(string registryPath)
        {
            string[] subKeyNames = null; 

            RegistryKey uninstallRootKey = null; 
            RegistryKey subKey = null;  

            string IdenticaInstallPath = null;
            string uninstallString=null;

            try
            {
                uninstallRootKey = Registry.LocalMachine.OpenSubKey(registryPath);
                if (uninstallRootKey == null)
                {
                    return string.Empty;
                }
                subKeyNames = uninstallRootKey.GetSubKeyNames();


                for (int i = 0; i < subKeyNames.Length; i++)
                {
                    if (subKeyNames[i].StartsWith("Identica"))
                    {
                        // Closes the previously opened subkey before opening the next one, so only
                        // one subkey handle is open at a time. The finally block closes the last
                        // one.
                        if (subKey != null)
                            subKey.Close();
                        subKey = uninstallRootKey.OpenSubKey(subKeyNames[i]);
                        if (subKey == null)
                            continue;

                        uninstallString = (string)subKey.GetValue("UninstallString");
                        int indexOfBegin = uninstallString.IndexOf("/U:");
                        int indexOfEnd = uninstallString.IndexOf(@"\Uninstall\uninstall.xml");

                        if (indexOfBegin != -1 && indexOfEnd != -1)
                        {
                            // Skips the three characters of "/U:" so the path starts right after
                            // the marker.
                            indexOfBegin += 3;

                            IdenticaInstallPath = uninstallString.Substring(indexOfBegin, indexOfEnd - indexOfBegin).Trim();
                            try
                            {
                                if (!Directory.Exists(IdenticaInstallPath))
                                {
                                    return string.Empty;
                                }
                            }
                            catch (Exception)
                            {
                                // When the existence check throws, the error is only logged and
                                // the extracted path is still returned.
                                Trace.WriteLine("DentalScannerSNX-Error: Invalid uninstall string of original Identica Software, please check registry key: " + registryPath + " content=" + uninstallString);
                            }
                            return IdenticaInstallPath;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (subKey != null)
                    subKey.Close();
                if (uninstallRootKey != null)
                    uninstallRootKey.Close();
            }
            return string.Empty;
        }
        /// <summary>
        /// Throws if the configured directory name is empty. A relative name is placed under the
        /// user settings directory, and the directory is created when missing. A creation failure
        /// becomes a DentalScannerException.
        /// </summary>
        private string GetUserSettingsDir()
        {
            string settingsDir = ScannerSettings.DentalScanner_SNX_LocalConfigurationDirectory;
            if (string.IsNullOrEmpty(settingsDir))
            {
                throw new Exception("DentalScanner_SNX_LocalConfigurationDirectory is not defined");
            }
            if (!Path.IsPathRooted(settingsDir))
            {
                settingsDir = ConfigBase.ApplicationSettings.UserSettingsDirectory + @"\" + settingsDir;
            }
            if (!Directory.Exists(settingsDir))
            {
                try
                {
                    Directory.CreateDirectory(settingsDir);
                }
                catch (Exception)
                {
                    throw new DentalScannerException("Error creating directory " + settingsDir);
                }
            }
            return settingsDir;
        }
        /// <summary>
        /// Gathers calibration files from the Identica install folder (.pnl recursively, other
        /// types top level only), from ScannerDir\SNXCalibFiles (top level) and from
        /// IdenticaPnlPath (all recursively). The extra types (.clbpreset, .clb, .axis, .pt) are
        /// included only when alsoCopyclbpreset is true. Each file goes into the flat user settings
        /// directory by file name. A copy is skipped when the destination is at least as new, so
        /// among same-named files the newest source ends up there.
        /// </summary>
        private void CopyPnlFilesToAppData(bool alsoCopyclbpreset)
        {
            List<string> sourceFiles = new List<string>();

            //Identica
            string pnlDir = GetIdenticaInstallPath();
            if (!(string.IsNullOrEmpty(pnlDir) || !Directory.Exists(pnlDir)))
            {
                sourceFiles.AddRange(Directory.GetFiles(pnlDir, "*.pnl", SearchOption.AllDirectories));
                if(alsoCopyclbpreset)
                {
                    sourceFiles.AddRange(Directory.GetFiles(pnlDir, "*.clbpreset", SearchOption.TopDirectoryOnly));
                    sourceFiles.AddRange(Directory.GetFiles(pnlDir, "*.clb", SearchOption.TopDirectoryOnly));
                    sourceFiles.AddRange(Directory.GetFiles(pnlDir, "*.axis", SearchOption.TopDirectoryOnly));
                    sourceFiles.AddRange(Directory.GetFiles(pnlDir, "*.pt", SearchOption.TopDirectoryOnly));
                }
            }

            //警告:此PNL路径和APPData特殊文件夹都是会被无条件拷贝的,里面的PNL,clbpreset都要先确定下列目录中存在的所有文件是都是需要的!!
            string calibFilesDir = Path.Combine(ScannerDir, "SNXCalibFiles");
            if (!(string.IsNullOrEmpty(calibFilesDir) || !Directory.Exists(calibFilesDir)))
            {
                sourceFiles.AddRange(Directory.GetFiles(calibFilesDir, "*.pnl"));
                if (alsoCopyclbpreset)
                {
                    sourceFiles.AddRange(Directory.GetFiles(calibFilesDir, "*.clbpreset", SearchOption.TopDirectoryOnly));
                    sourceFiles.AddRange(Directory.GetFiles(calibFilesDir, "*.clb", SearchOption.TopDirectoryOnly));
                    sourceFiles.AddRange(Directory.GetFiles(calibFilesDir, "*.axis", SearchOption.TopDirectoryOnly));
                    sourceFiles.AddRange(Directory.GetFiles(calibFilesDir, "*.pt", SearchOption.TopDirectoryOnly));
                }
            }

            //ScannerSettings
            string pnlPath = ScannerSettings.IdenticaPnlPath;
            // Errors in this source are reported through ErrorReporting, and copying continues
            // with the files already gathered. A copy failure in the loop below throws instead.
            if (!string.IsNullOrEmpty(pnlPath))
            {
                try
                {
                    string strMyDocuments = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    pnlPath = pnlPath.Replace("%MyDocuments%", strMyDocuments);
                    if (Directory.Exists(pnlPath))
                    {
                        sourceFiles.AddRange(Directory.GetFiles(pnlPath, "*.pnl", System.IO.SearchOption.AllDirectories));
                        if (alsoCopyclbpreset)
                        {
                            sourceFiles.AddRange(Directory.GetFiles(pnlPath, "*.clbpreset", SearchOption.AllDirectories));
                            sourceFiles.AddRange(Directory.GetFiles(pnlPath, "*.clb", SearchOption.AllDirectories));
                            sourceFiles.AddRange(Directory.GetFiles(pnlPath, "*.axis", SearchOption.AllDirectories));
                            sourceFiles.AddRange(Directory.GetFiles(pnlPath, "*.pt", SearchOption.AllDirectories));
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(new DentalScannerException("IdenticaPnlPath problem = " + pnlPath, ex));
                }
            }

            // Resolved after gathering, so a missing or uncreatable settings directory throws
            // before anything is copied.
            string destDir = GetUserSettingsDir();

            foreach (string sourceFile in sourceFiles)
            {
                string destFileName = "";
                try
                {
                    destFileName = Path.Combine(destDir, Path.GetFileName(sourceFile));
                    // An equal or newer destination is kept, so repeated calls copy only files
                    // that changed at their source.
                    if (File.Exists(destFileName) && File.GetLastWriteTimeUtc(destFileName) >= File.GetLastWriteTimeUtc(sourceFile))
                    {
                        continue;
                    }
                    File.Copy(sourceFile, destFileName, true);
                    File.SetAttributes(destFileName, FileAttributes.Normal);
                    // Copying the source timestamps lets the newer-than check above compare source
                    // times on the next call.
                    File.SetLastWriteTimeUtc(destFileName, File.GetLastWriteTimeUtc(sourceFile));
                    File.SetCreationTimeUtc(destFileName, File.GetCreationTimeUtc(sourceFile));
                }
                catch (Exception)
                {
                    // The first failed copy aborts the rest of the loop.
                    throw new DentalScannerException("Couldn't copy '" + sourceFile + "' file to '" + destDir + "'");
                }
            }
        }

        /// <summary>
        /// Does nothing when no viewer exists. The timer and its handler are created once, so
        /// repeated calls do not attach the handler twice. Setting SynchronizingObject to the
        /// viewer makes Elapsed run on the viewer's thread, and AutoReset keeps it firing every 100
        /// ms.
        /// </summary>
        private void StartInputTimer()
        {
            if (base.ViewerForScannerRendering != null)
            {
                if (m_InputTimer == null)
                {
                    m_InputTimer = new System.Timers.Timer(100.0);
                    m_InputTimer.Elapsed += new ElapsedEventHandler(this.CatchOnInputTimerEvent);
                }
                m_InputTimer.SynchronizingObject = base.ViewerForScannerRendering;
                m_InputTimer.AutoReset = true;
                m_InputTimer.Start();
            }
        }
        //----------------------------------------------
        // 扫描完成时触发
        //----------------------------------------------
        private void DoAsyncScanFinished(object o)
        {
            DentalScanDescription scanDescr = o as DentalScanDescription;
            if (scanDescr != null)
            {
                Exception errorException = scanDescr.errorException;
                if (errorException != null && !(errorException is UserBreakException))
                {
                    InvokeDentalScannerError(errorException, scanDescr);
                }
                if (m_State != ScannerState.Ready)
                {
                    m_State = ScannerState.Ready;
                    InvokeDentalScannerStateChanged();
                }
                InvokeDentalScannerScanFinished(scanDescr);
            }
        }

        /// <summary>
        /// Runs every 100 ms but redraws only when more than 300 ms have passed since
        /// timeOfLastCameraUpdate and the viewer allows timer updates. It then leaves idle mode, so
        /// the draw is not suppressed, and schedules a later draw.
        /// </summary>
        private void CatchOnInputTimerEvent(object sender, ElapsedEventArgs e)
        {
            if (m_InputTimer != null && ViewerForScannerRendering != null)
            {
                TimeSpan sinceLastUpdate = DateTime.Now - timeOfLastCameraUpdate;
                if (sinceLastUpdate.TotalMilliseconds > 300.0 && ViewerForScannerRendering_AllowsCameraImageUpdateByTimerNow)
                {
                    // Resetting to MinValue means the 300 ms check passes again on later ticks
                    // unless other code sets a newer time.
                    timeOfLastCameraUpdate = DateTime.MinValue;
                    if (ViewerForScannerRendering.IdleMode)
                    {
                        ViewerForScannerRendering.IdleMode = false;
                    }
                    ViewerForScannerRendering.EnforceDrawLater();
                }
            }
        }

        private void ViewerGetContextMenuStripContent(ToolStripItemCollection objectItem, ObjectPartInfo objPart)
        {
        }

        private void ContextMenu_OnMethod(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Same pattern as SingleScan.Dispose. The disposing branch runs the finaliser cleanup,
        /// which destroys the scanner interface, and calls base.Dispose(true) in finally even if
        /// the cleanup throws. The return keeps the non-disposing branch from running too.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    CleanUp_OnCall_DentalScannerFinalise();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                CleanUp_OnCall_DentalScannerDispose();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }
}
