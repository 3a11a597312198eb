/*
 * Drives the SNX device for the plug-in. Connect opens the device once and creates the native
 * scanner, patch collection and progress adaptor that the other methods share, and
 * DestroyScannerInterfaceIfNecessary frees them again. StartScan moves the state from Ready to
 * Scanning and runs DoAsync, either on a background thread or inline. DoAsync scans, keeps the
 * points inside the region of interest, stores them as a SingleScan and as a patch, aligns the
 * patches and hands the finish to the viewer's UI thread. Each SingleScan's indexInPatchCollection
 * ties it to its patch, and alignment transforms are copied back through it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using DentalBaseDotNet;
using DentalScanner;
using snx;

namespace DentalScannerSNX
{
    public partial class DentalScannerSNX
    {
        public partial class SingleScan
        {
            unsafe private void CleanUp_OnCall_SingleScanDispose()
            {
                Module1.Free(ref pSearch);
            }
        }

        //----------------------------------------------
        // 连接扫描仪
        //----------------------------------------------
        unsafe public override bool Connect()
        {
            // The scanner interface is created once; a second call only reports Ready again.
            if (m_pScanner == null)
            {
                CopyPnlFilesToAppData(true);
                m_pScanner = Module1.Open();
                string calibFile = Path.Combine(GetUserSettingsDir(), ScannerSettings.DentalScanner_SNX_CalibFileName);
                // When the calibration file does not load, m_CalibrationState is left as it was.
                if (Module1.LoadCalibration(m_pScanner, calibFile))
                {
                    m_CalibrationState = CalibrationState.Calibrated;
                }
                m_pPatchCollection = Module1.CreatePatchCollection();
                m_psnxProgressIndicatorAdaptor = Module1.CreateProgressIndicator(_snxProgressIndicatorSetUpper, _snxProgressIndicatorSetPos);
                if (base.ViewerForScannerRendering != null)
                {
                    // The Paint handler is hooked only if a viewer is set before the first
                    // Connect. It is unhooked again in DestroyScannerInterfaceIfNecessary.
                    base.ViewerForScannerRendering.Paint += ViewerForScannerRendering_Paint;
                }
                StartInputTimer();
            }
            // This runs on a repeated call too, so every Connect sets Ready and raises the state
            // event.
            m_State = ScannerState.Ready;
            InvokeDentalScannerStateChanged();
            return IsScannerPresent;
        }

        unsafe private void DestroyScannerInterfaceIfNecessary()
        {
            if (m_InputTimer != null)
            {
                m_InputTimer.Stop();
                m_InputTimer.Dispose();
                m_InputTimer = null;
            }
            // Unhooking Paint before pImages and pCameraTexDesc are freed keeps the handler from
            // drawing from freed buffers.
            if (base.ViewerForScannerRendering != null)
            {
                base.ViewerForScannerRendering.Paint -= ViewerForScannerRendering_Paint;
            }
            // Scans are disposed before the patch collection they index into is freed.
            foreach (SingleScan scan in m_currentModelScans)
            {
                scan.Dispose();
            }
            m_currentModelScans.Clear();
            ClearRegionOfInterest();
            Module1.Free(ref m_pPostRegistrationPointSearch);
            Module1.Free(ref m_psnxProgressIndicatorAdaptor);
            Module1.Free(ref m_pPatchCollection);
            Module1.Free(ref pImages);
            Module1.Free(ref pCameraTexDesc);
            Module1.Free(ref m_pScanner);
        }

        //----------------------------------------------
        // 面板校准
        //----------------------------------------------
        unsafe public override bool Calibrate()
        {
            if (!IsScannerPresent)
            {
                return false;
            }
            m_State = ScannerState.Calibrating;
            InvokeDentalScannerStateChanged();
            CopyPnlFilesToAppData(false);
            string pnlFile = GetPnlFilePath();
            // An empty path ends with false before any calibration is loaded.
            if (pnlFile == "")
            {
                InvokeDentalScannerStateChanged();
                return false;
            }
            // A failed load sets NotPerformedYet, so it also clears an earlier Calibrated state.
            m_CalibrationState = Module1.LoadCalibration(m_pScanner, pnlFile) ? CalibrationState.Calibrated : CalibrationState.NotPerformedYet;
            m_State = ScannerState.Ready;
            InvokeDentalScannerStateChanged();
            return m_CalibrationState == CalibrationState.Calibrated;
        }

        /// <summary>
        /// Fetches the active camera's current image from the device. The viewer's Paint handler
        /// shows it, and fetches again when the input timer has marked it stale. Every caller draws
        /// afterwards itself, so redraw is not acted on here.
        /// </summary>
        unsafe private void ForceCameraImageUpdate(bool redraw)
        {
            if (m_pScanner == null)
            {
                return;
            }
            // Both buffers are passed by ref, so this call may create or replace them.
            Module1.GrabCameraImage(m_pScanner, ActiveCamera, ref pImages, ref pCameraTexDesc);
            timeOfLastCameraUpdate = DateTime.Now;
        }

        unsafe private void ViewerForScannerRendering_Paint(object sender, PaintEventArgs e)
        {
            if (!IsCameraPreviewActive || m_pScanner == null)
            {
                return;
            }
            // A new image is fetched only on the first paint or when no buffer exists. Otherwise
            // the last grabbed image is drawn again.
            if (timeOfLastCameraUpdate == DateTime.MinValue || pImages == null)
            {
                ForceCameraImageUpdate(false);
            }
            int width = pCameraTexDesc->width;
            // This Bitmap constructor uses the native buffer in place, with a stride of 4 bytes
            // per pixel (a 64-pixel-wide image gives 256). The buffer must therefore outlive the
            // bitmap, which is disposed right after it is drawn, stretched to the control.
            using (Bitmap image = new Bitmap(width, pCameraTexDesc->height, width * 4, PixelFormat.Format32bppRgb, (IntPtr)pImages))
            {
                e.Graphics.DrawImage(image, ((Control)sender).ClientRectangle);
            }
        }

        //----------------------------------------------
        // 开始扫描
        //----------------------------------------------
        public override bool StartScan(DentalScanDescription scanDescr)
        {
            // A call made while scanning or calibrating returns false and leaves the state
            // untouched.
            if (State != ScannerState.Ready)
            {
                return false;
            }
            m_State = ScannerState.Scanning;
            InvokeDentalScannerStateChanged();
            // The flag is reset here so that a stop request from an earlier scan cannot abort this
            // one.
            m_KillDoAsync = false;
            m_AsyncScanRunning = scanDescr;
            // When this runs inline, the caller is blocked until the scan and alignment are done.
            // Because the finish is still posted with BeginInvoke, the finish handler runs later
            // and not inside StartScan. That is why a handler can start the next scan.
            if (ScannerSettings.DentalScanner_SNX_DoThreadScan)
            {
                Thread thread = new Thread(DoAsync);
                // Being a background thread, it does not keep the process alive after the form
                // closes.
                thread.IsBackground = true;
                thread.Start(scanDescr);
            }
            else
            {
                DoAsync(scanDescr);
            }
            return true;
        }

        /// <summary>
        /// Two steps, the scan and the alignment. A stop request is honoured between them.
        /// </summary>
        unsafe private void DoAsync(object o)
        {
            DentalScanDescription scanDescr = (DentalScanDescription)o;
            try
            {
                _snxStepCount = 2;
                _snxStepCountDone = 0;
                double[] xyz = Module1.Scan(m_pScanner, m_psnxProgressIndicatorAdaptor);
                // The flag is checked only after the device scan returns, so a stop request still
                // waits for the scan to complete. The UserBreakException lands in the catch below.
                if (m_KillDoAsync)
                {
                    throw new UserBreakException();
                }
                _snxStepCountDone = 1;
                List<Vec3> kept = new List<Vec3>();
                List<double> keptXyz = new List<double>();
                // Only full triples are read. For example, 7 values give points at i = 0 and 3,
                // and the last value is ignored.
                for (int i = 0; i + 2 < xyz.Length; i += 3)
                {
                    Vec3 v = new Vec3(xyz[i], xyz[i + 1], xyz[i + 2]);
                    // With no region of interest, every point is kept. keptXyz mirrors kept, so
                    // the patch holds exactly the scan's vertices in the same order.
                    if (roi == null || roi.box.Contains(v))
                    {
                        kept.Add(v);
                        keptXyz.AddRange(new double[] { v.x, v.y, v.z });
                    }
                }
                SingleScan scan = new SingleScan(base.ViewerForScannerRendering);
                scan.Vertices = kept.ToArray();
                scan.indexInPatchCollection = Module1.AddPatch(m_pPatchCollection, keptXyz.ToArray());
                // The scan is added before alignment, so the count stored in AlignAllPointClouds
                // includes it.
                m_currentModelScans.Add(scan);
                if (ScannerSettings.DentalScanner_SNX_AddScanAlwaysGlobalAlign)
                {
                    AlignAllPointClouds(true);
                }
                else
                {
                    AlignAllPointClouds();
                }
                _snxStepCountDone = 2;
            }
            catch (Exception ex)
            {
                // Every failure, including a stop request, is stored on the description instead of
                // being thrown. The finish is still reported below.
                scanDescr.errorException = ex;
            }
            m_AsyncScanRunning = null;
            Viewer viewer = base.ViewerForScannerRendering;
            if (viewer != null && viewer.IsHandleCreated)
            {
                // BeginInvoke runs the finish on the viewer's UI thread. Without a handle, it runs
                // directly on the current thread, which may be the worker.
                viewer.BeginInvoke(new Action<object>(DoAsyncScanFinished), scanDescr);
            }
            else
            {
                DoAsyncScanFinished(scanDescr);
            }
        }

        unsafe private bool AlignAllPointClouds(bool alignAll)
        {
            // Without alignAll only the scans added since the last alignment are moved.
            int first = alignAll ? 0 : m_AlignAllPointCloudsForPointCloudsDone;
            bool aligned = Module1.Align(m_pPatchCollection, first, m_psnxProgressIndicatorAdaptor);
            // The count is advanced even when Align returns false.
            m_AlignAllPointCloudsForPointCloudsDone = m_currentModelScans.Count;
            // Every scan's transform is copied back, since aligning from index 0 can move earlier
            // scans too.
            SyncCurrentScanMatricesFromPatchCollection();
            return aligned;
        }

        unsafe private void SyncCurrentScanMatricesFromPatchCollection()
        {
            foreach (SingleScan scan in m_currentModelScans)
            {
                scan.Transform = Module1.GetPatchTransform(m_pPatchCollection, scan.indexInPatchCollection);
            }
        }
    }
}
