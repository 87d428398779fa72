/*
 * Drives the BRILETOR scanner plug-in through the host's sequence from a console program: it
 * creates a temporary directory and turns on logging, creates the plug-in and hands it a viewer,
 * subscribes to its events, and initializes it. It then works through camera modes, fixation,
 * calibration, region of interest and stopping, and finally disposes the plug-in. After each step
 * it prints the plug-in's answers next to the device's static flags (IsOpen, LiveImageType,
 * ScanHolderFixation, IsCalibrated), so the console shows what each call did to the device.
 */
using System;
using System.IO;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalScanner;
using Steinbichler;

namespace Example
{
    /// <summary>
    /// Does the host's part: loads the scanner plug-in, brings it up, uses it and disposes it,
    /// printing one line for each step.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Viewer viewer = new Viewer();
            // A fresh random directory per run keeps this run's log apart from earlier ones; the
            // directory is not deleted afterwards, so the log printed at the end stays readable.
            Viewer.TemporaryDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // Without this flag the plug-in's event log writes nothing, as the log test in the
            // test project shows.
            ConfigBase.ApplicationSettings.Debug_ScannerWriteLogFile = true;
            DentalScannerBRILETOR.DentalScannerBRILETOR scanner = new DentalScannerBRILETOR.DentalScannerBRILETOR();
            scanner.ViewerForScannerRendering = viewer;
            // Subscribed before Initialize so that the change to Ready is printed too.
            scanner.DentalScannerStateChanged += (sender, e) => Console.WriteLine("State changed: " + scanner.State);
            scanner.DentalScannerScanProgressChanged += (sender, progress) => Console.WriteLine("Progress: " + progress);
            // Asked before Initialize, when no scanner is open; the tests expect Invalid here.
            Console.WriteLine("Loaded: state " + scanner.State + ", calibration check " + scanner.CalibrationCheck());
            scanner.Initialize();
            Console.WriteLine("Initialized: state " + scanner.State + ", scanner open " + IScanner.IsOpen);
            Console.WriteLine("Capabilities: " + scanner.DisplayName + ", type " + scanner.ScannerType + ", camera modes " + string.Join("/", scanner.ScannerSupportedCameraAjustmentModes) + ", default " + scanner.DefaultCameraMode + ", camera preview " + scanner.IsCameraPreviewAvailable + ", region of interest " + scanner.IsRegionOfInterestSupported + ", calibration progress " + scanner.IsCalibrationProgressSupported + ", Z axis orientation " + scanner.HasZAxisOrientation);
            foreach (CameraMode mode in new[] { CameraMode.Live, CameraMode.Picture })
            {
                // An empty rect keeps the live image at its standard placement instead of fitting
                // it into a rect.
                scanner.SetCameraMode(mode, Rect.Empty);
                // The device's LiveImageType shows which live image the mode started, or -1 when
                // none runs.
                Console.WriteLine("Camera mode " + mode + ": live image type " + IScanner.LiveImageType + ", fixation " + IScanner.ScanHolderFixation);
            }
            // Setting fixation while a live image shows restarts it with the new fixation, so the
            // next line shows the device's flag.
            scanner.IsScanHolderFixationActive = true;
            Console.WriteLine("Fixation on: live image type " + IScanner.LiveImageType + ", fixation " + IScanner.ScanHolderFixation);
            Console.WriteLine("Calibration check: " + scanner.CalibrationCheck());
            Console.WriteLine("Calibrate: " + scanner.Calibrate() + ", scanner calibrated " + IScanner.IsCalibrated);
            // The tests expect false from setting a region of interest, since the plug-in does not
            // support it, and true from clearing it.
            Console.WriteLine("Region of interest set: " + scanner.SetRegionOfInterestByPreviewScan(new ViewerObject(viewer)) + ", cleared: " + scanner.ClearRegionOfInterest());
            Console.WriteLine("Stop scan: " + scanner.StopScan());
            Console.WriteLine("Raw models: " + scanner.CurrentRawModels.Count + ", scan box empty " + scanner.CurrentModelScanBox.Equals(ABox3.EmptyBox));
            scanner.Dispose();
            Console.WriteLine("Disposed: scanner open " + IScanner.IsOpen);
            // Printed after Dispose because the file lives in TemporaryDirectory and outlasts the
            // plug-in.
            Console.WriteLine("Log: " + Path.Combine(Viewer.TemporaryDirectory, "DentalScannerBRILETOR.log"));
        }
    }
}
