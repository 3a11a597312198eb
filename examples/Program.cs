// Example host: does the host application's part, and no more, to run the SNX plug-in. It shows a
// viewer, connects the scanner, sets the brightness given on the command line, turns the camera preview
// on, scans twice (the second time within a region of interest set from the first scan), prints what
// happens, zooms to the scans, disposes the scanner and closes.
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConfig;
using DentalScanner;

static class Program
{
    private static string Format(Vec3 v)
    {
        return string.Format(CultureInfo.InvariantCulture, "({0:0.###} {1:0.###} {2:0.###})", v.x, v.y, v.z);
    }

    [STAThread]
    private static void Main(string[] args)
    {
        double brightness = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 0.5;
        ConfigBase.ApplicationSettings.UserSettingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SNXExample");
        Form form = new Form { Text = "SNX example", Width = 640, Height = 480 };
        Viewer viewer = new Viewer { Dock = DockStyle.Fill };
        form.Controls.Add(viewer);

        DentalScannerSNX.DentalScannerSNX scanner = new DentalScannerSNX.DentalScannerSNX();
        scanner.ViewerForScannerRendering = viewer;
        scanner.DentalScannerStateChanged += delegate { Console.WriteLine("state: " + scanner.State); };
        scanner.DentalScannerScanProgressChanged += p => Console.WriteLine("progress: " + p.ToString("0.00", CultureInfo.InvariantCulture));
        scanner.DentalScannerError += (ex, d) => Console.WriteLine("error: " + ex.Message);
        scanner.DentalScannerScanFinished += d =>
        {
            Console.WriteLine("finished");
            int count = scanner.CurrentRawModels.Count;
            if (d.errorException == null)
            {
                ABox3 box = scanner.CurrentModelScanBox;
                Console.WriteLine("scan " + count + ": " + scanner.CurrentRawModels[count - 1].VertexCount + " vertices, scans' box " + Format(box.min) + " - " + Format(box.max));
            }
            if (d.errorException == null && count == 1)
            {
                scanner.SetRegionOfInterestByPreviewScan(scanner.CurrentRawModels[0]);
                scanner.StartScan(new DentalScanDescription());
                return;
            }
            scanner.ZoomToScans();
            scanner.Dispose();
            Console.WriteLine("disposed, state: " + scanner.State);
            form.Close();
        };
        form.Shown += delegate
        {
            Console.WriteLine("connect: " + scanner.Connect() + ", calibration: " + scanner.CalibrationCheck());
            scanner.Brightness = brightness;
            scanner.IsCameraPreviewActive = true;
            scanner.StartScan(new DentalScanDescription());
        };
        Application.Run(form);
    }
}
