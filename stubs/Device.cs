// Stand-in for the SNX scanner device's native SDK (namespace snx). The device is not here: this plain
// replacement opens whenever asked, loads any calibration file that exists and is not empty, computes
// its camera image from its camera and brightness, scans the "x y z" lines of the text file that the
// environment variable SNX_SCAN_FILE names, and aligns patches by moving each patch's centroid onto
// the first patch's. Each step takes a short time, as on a device, and reports its progress.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace snx
{
    public struct Scanner
    {
        public int open;
        public int brightness;
    }
    public struct PointSearch { }
    public struct PatchCollection { }
    public struct aq { }
    public struct TextureDescriptor
    {
        public int width;
        public int height;
    }
    public struct snxProgressIndicatorAdaptor { }

    public static unsafe class Module1
    {
        public const string ScanFileVariable = "SNX_SCAN_FILE";
        private const int StepMilliseconds = 40;
        // The managed part of each native object, by its address.
        private static readonly Dictionary<IntPtr, object> held = new Dictionary<IntPtr, object>();

        private class Patch
        {
            public double[] xyz;
            public double[] transform = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        }

        private static void* New(int size, object managedPart)
        {
            byte* p = (byte*)Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++)
            {
                p[i] = 0;
            }
            lock (held) { held[(IntPtr)p] = managedPart; }
            return p;
        }
        private static object Held(void* p)
        {
            lock (held) { return held[(IntPtr)p]; }
        }

        /// <summary>Frees a native object, if there is one, and sets the pointer to null.</summary>
        public static void Free<T>(ref T* p) where T : unmanaged
        {
            if (p != null)
            {
                lock (held) { held.Remove((IntPtr)p); }
                Marshal.FreeHGlobal((IntPtr)p);
                p = null;
            }
        }

        public static bool up(Scanner* pScanner)
        {
            return pScanner->open != 0;
        }
        public static void ut(Scanner* pScanner, int brightness)
        {
            pScanner->brightness = brightness;
        }

        public static Scanner* Open()
        {
            Scanner* pScanner = (Scanner*)New(sizeof(Scanner), null);
            pScanner->open = 1;
            pScanner->brightness = 50;
            return pScanner;
        }

        public static bool LoadCalibration(Scanner* pScanner, string fileName)
        {
            FileInfo file = new FileInfo(fileName);
            return file.Exists && file.Length > 0;
        }

        /// <summary>Writes the camera's current image, 32-bit pixels with red for the brightness, green
        /// for the camera and blue rising from left to right, into the buffers, making them when null.</summary>
        public static void GrabCameraImage(Scanner* pScanner, int camera, ref aq* pImage, ref TextureDescriptor* pDesc)
        {
            if (pDesc == null)
            {
                pDesc = (TextureDescriptor*)New(sizeof(TextureDescriptor), null);
                pDesc->width = 64;
                pDesc->height = 48;
            }
            int width = pDesc->width;
            if (pImage == null)
            {
                pImage = (aq*)New(width * pDesc->height * 4, null);
            }
            uint* pixels = (uint*)pImage;
            uint color = 0xFF000000u | (uint)(pScanner->brightness * 255 / 100) << 16 | (uint)(camera * 85 % 256) << 8;
            for (int i = 0; i < width * pDesc->height; i++)
            {
                pixels[i] = color | (uint)(i % width * 255 / width);
            }
        }

        public static PatchCollection* CreatePatchCollection()
        {
            return (PatchCollection*)New(sizeof(PatchCollection), new List<Patch>());
        }

        public static snxProgressIndicatorAdaptor* CreateProgressIndicator(Action<int> setUpper, Action<int> setPos)
        {
            return (snxProgressIndicatorAdaptor*)New(sizeof(snxProgressIndicatorAdaptor), new Action<int>[] { setUpper, setPos });
        }

        private static void Work(snxProgressIndicatorAdaptor* pProgress, int steps)
        {
            Action<int>[] progress = (Action<int>[])Held(pProgress);
            progress[0](steps);
            for (int i = 1; i <= steps; i++)
            {
                Thread.Sleep(StepMilliseconds);
                progress[1](i);
            }
        }

        /// <summary>Scans what the device sees: the points of the file that SNX_SCAN_FILE names, as
        /// x, y, z one after the other.</summary>
        public static double[] Scan(Scanner* pScanner, snxProgressIndicatorAdaptor* pProgress)
        {
            string fileName = Environment.GetEnvironmentVariable(ScanFileVariable);
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new IOException("The scanner sees nothing: " + ScanFileVariable + " names no points file ('" + fileName + "')");
            }
            List<double> xyz = new List<double>();
            foreach (string line in File.ReadAllLines(fileName))
            {
                string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        xyz.Add(double.Parse(parts[i], CultureInfo.InvariantCulture));
                    }
                }
            }
            Work(pProgress, 10);
            return xyz.ToArray();
        }

        /// <summary>Adds a patch of points, x, y, z one after the other, and returns its index.</summary>
        public static int AddPatch(PatchCollection* pPatches, double[] xyz)
        {
            List<Patch> patches = (List<Patch>)Held(pPatches);
            lock (patches)
            {
                patches.Add(new Patch { xyz = xyz });
                return patches.Count - 1;
            }
        }

        private static double[] Centroid(double[] xyz)
        {
            double[] c = new double[3];
            for (int i = 0; i < xyz.Length; i++)
            {
                c[i % 3] += xyz[i] * 3 / Math.Max(xyz.Length, 1);
            }
            return c;
        }

        /// <summary>Aligns the patches from index first on: each is moved so that its centroid meets the
        /// centroid of the first patch.</summary>
        public static bool Align(PatchCollection* pPatches, int first, snxProgressIndicatorAdaptor* pProgress)
        {
            List<Patch> patches = (List<Patch>)Held(pPatches);
            lock (patches)
            {
                double[] target = Centroid(patches[0].xyz);
                for (int i = first; i < patches.Count; i++)
                {
                    double[] c = Centroid(patches[i].xyz);
                    for (int a = 0; a < 3; a++)
                    {
                        patches[i].transform[a * 4 + 3] = target[a] - c[a];
                    }
                }
                Work(pProgress, Math.Max(patches.Count - first, 1));
            }
            return true;
        }

        public static double[] GetPatchTransform(PatchCollection* pPatches, int index)
        {
            List<Patch> patches = (List<Patch>)Held(pPatches);
            lock (patches) { return (double[])patches[index].transform.Clone(); }
        }
    }
}
