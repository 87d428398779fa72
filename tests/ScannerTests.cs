/*
 * xUnit tests that drive the BRILETOR plug-in the way the host does, through Load, and check its
 * state, events, console output and the device's static flags. Private fields are read and set by
 * reflection through Field and Placement. Message boxes are caught with ConsoleOutput, because the
 * host's message box writes caption and text to the console. The device's flags, its message queue
 * and the host's settings are static and shared by every test, so some tests reset or restore
 * them, and the assembly runs its tests one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalScanner;
using DentalScannerBRILETOR;
using Steinbichler;
using Xunit;
using Scanner = DentalScannerBRILETOR.DentalScannerBRILETOR;

// The tests share the host's static state: its settings and the scanner device.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ScannerTests
    {
        /// <summary>
        /// Does what the host does: creates the plug-in, hands it a viewer and, if asked, brings
        /// the scanner up.
        /// </summary>
        private static Scanner Load(bool bringUp)
        {
            // Without bringUp the plug-in is left unopened, where the first test expects its State
            // to be Error.
            Scanner scanner = new Scanner();
            scanner.ViewerForScannerRendering = new Viewer();
            if (bringUp)
            {
                scanner.Initialize();
            }
            return scanner;
        }

        /// <summary>
        /// Console.Out is put back in finally, so a failing action cannot leave later tests writing
        /// into this writer; only standard output is caught, not the error stream ErrorReporting
        /// writes to.
        /// </summary>
        private static string ConsoleOutput(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        private static FieldInfo Field(string name)
        {
            // GetField gives null for a name that does not exist, so a mistyped name surfaces as a
            // NullReferenceException in the caller.
            return typeof(Scanner).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        private static int[] Placement(Scanner scanner)
        {
            // The four values come back in the order left, top, width, height of the live image
            // within the renderer.
            return new[] { (int)Field("m_RendererTopLeftX").GetValue(scanner), (int)Field("m_RendererTopLeftY").GetValue(scanner), (int)Field("m_RendererLiveImageWidth").GetValue(scanner), (int)Field("m_RendererLiveImageHeight").GetValue(scanner) };
        }

        [Fact]
        public void Load_StartsInErrorAndReportsCapabilities()
        {
            using (Scanner scanner = Load(false))
            {
                Assert.Equal(ScannerState.Error, scanner.State);
                Assert.Equal("BRILETORScanner", scanner.DisplayName);
                Assert.Equal(ScannerType.BRILETOR, scanner.ScannerType);
                Assert.Equal(new List<CameraMode> { CameraMode.Picture, CameraMode.Live }, scanner.ScannerSupportedCameraAjustmentModes);
                Assert.Equal(CameraMode.Picture, scanner.DefaultCameraMode);
                Assert.False(scanner.IsRegionOfInterestSupported);
                Assert.True(scanner.IsCalibrationProgressSupported);
                Assert.True(scanner.HasZAxisOrientation);
                // The plug-in reports this property straight from its shared settings instance, so
                // the test compares against that instance rather than a fixed value.
                Assert.Equal(Scanner.ScannerSettings.DentalScanner_BRILETOR_OmitCuttingOnRawData, scanner.OmitCuttingOnRawData);
            }
        }

        [Fact]
        public void Initialize_OpensScannerAndGoesReady()
        {
            using (Scanner scanner = Load(false))
            {
                int stateChanges = 0;
                scanner.DentalScannerStateChanged += (sender, e) => stateChanges++;
                scanner.Initialize();
                Assert.Equal(ScannerState.Ready, scanner.State);
                // Exactly one state change is expected: the move from Error to Ready inside
                // Initialize.
                Assert.Equal(1, stateChanges);
                Assert.True(scanner.IsScannerPresent);
                Assert.True(IScanner.IsOpen);
            }
        }

        [Theory]
        [InlineData(0, ScannerState.Ready)]
        [InlineData(1, ScannerState.Error)]
        [InlineData(2, ScannerState.Error)]
        public void Initialize_ErrorMessageClosesScannerAgain(int messageType, ScannerState expected)
        {
            // Queued before Load, so the device reports it from Open inside Initialize, where any
            // error message makes Initialize close the device again; type 0 is a warning and
            // leaves the scanner Ready. The device clears the queue once it has reported, so the
            // next test starts empty.
            IScanner.MessagesToReport.Add(Tuple.Create(messageType, 1001, new List<string>()));
            using (Scanner scanner = Load(false))
            {
                // ConsoleOutput only keeps the message box text out of the test output here; its
                // result is not checked.
                ConsoleOutput(scanner.Initialize);
                Assert.Equal(expected, scanner.State);
                Assert.Equal(expected == ScannerState.Ready, scanner.IsScannerPresent);
                Assert.Equal(expected == ScannerState.Ready, IScanner.IsOpen);
            }
        }

        [Fact]
        public void CalibrationCheck_InvalidWithoutScannerOkWhenUpWarningAfterRecalibrationRequest()
        {
            using (Scanner scanner = Load(false))
            {
                Assert.Equal(CalibrationState.Invalid, scanner.CalibrationCheck());
                Assert.Equal(CalibrationState.Invalid, scanner.Calibrate());
                scanner.Initialize();
                Assert.Equal(CalibrationState.Ok, scanner.CalibrationCheck());
                // Message 1105 of type 0 shows nothing on the console, yet it turns the next
                // calibration check from Ok to Warning.
                Assert.Equal("", ConsoleOutput(() => scanner.AdaptorMessage(0, 1105, null)));
                Assert.Equal(CalibrationState.Warning, scanner.CalibrationCheck());
            }
        }

        [Fact]
        public void Calibrate_ReportsProgressToOneAndClearsRecalibrationRequest()
        {
            // IsCalibrated is static and another test may already have set it, so it is cleared
            // first to prove Calibrate sets it.
            IScanner.IsCalibrated = false;
            using (Scanner scanner = Load(true))
            {
                List<double> progress = new List<double>();
                scanner.DentalScannerScanProgressChanged += (sender, value) => progress.Add(value);
                scanner.AdaptorMessage(0, 1105, null);
                Assert.Equal(CalibrationState.Ok, scanner.Calibrate());
                Assert.True(IScanner.IsCalibrated);
                // The device reports 0.25 to 1.0 in quarter steps; around them the test expects
                // 0.0 at the start and at the end, and a second 1.0 after DoCalibrationAsync
                // counts its step as done and reports progress again.
                Assert.Equal(new List<double> { 0.0, 0.25, 0.5, 0.75, 1.0, 1.0, 0.0 }, progress);
                Assert.Equal(CalibrationState.Ok, scanner.CalibrationCheck());
                Assert.Equal(ScannerState.Ready, scanner.State);
                // After calibrating, the test expects a live image of type 0 running with fixation
                // off.
                Assert.Equal(0, IScanner.LiveImageType);
                Assert.False(IScanner.ScanHolderFixation);
            }
        }

        [Theory]
        [InlineData(1100)]
        [InlineData(1101)]
        [InlineData(1102)]
        [InlineData(1103)]
        [InlineData(1104)]
        public void Calibrate_AxisCalibrationErrorGivesErrorAndNeedsRecalibration(int messageID)
        {
            using (Scanner scanner = Load(true))
            {
                // Queued after Load(true), so Open has already run and the message is reported
                // from CalibrateAxes, where it sets the calibration error flag.
                IScanner.MessagesToReport.Add(Tuple.Create(1, messageID, new List<string>()));
                CalibrationState result = CalibrationState.Invalid;
                string shown = ConsoleOutput(() => result = scanner.Calibrate());
                Assert.Equal(CalibrationState.Error, result);
                // The error is shown through the message box, whose console line starts with the
                // Error caption.
                Assert.StartsWith("Error: Scanner: ", shown);
                // A failed calibration leaves the recalibration request in place, so the check
                // still answers Warning, while the state is Ready again.
                Assert.Equal(CalibrationState.Warning, scanner.CalibrationCheck());
                Assert.Equal(ScannerState.Ready, scanner.State);
            }
        }

        [Fact]
        public void StopScan_WaitsForRunningScanThenResetsProgressAndGoesReady()
        {
            using (Scanner scanner = Load(false))
            {
                // With no scan running, StopScan succeeds at once and the state remains Error
                // because the scanner was never opened.
                Assert.True(scanner.StopScan());
                Assert.Equal(ScannerState.Error, scanner.State);
                List<double> progress = new List<double>();
                scanner.DentalScannerScanProgressChanged += (sender, value) => progress.Add(value);
                // The flag and the task pretend a scan is running: the task polls the stop flag
                // every 10 ms and clears the running flag only once StopScan has set it.
                scanner.m_AsyncScanRunning = true;
                Task scan = Task.Run(() =>
                {
                    while (!scanner.m_StopAsyncProcess)
                    {
                        Task.Delay(10).Wait();
                    }
                    scanner.m_AsyncScanRunning = false;
                });
                Assert.True(scanner.StopScan());
                // StopScan is expected to return only after the pretend scan has ended, and to
                // report progress 0.0 once.
                Assert.True(scan.IsCompleted);
                Assert.Equal(new[] { 0.0 }, progress);
                Assert.Equal(ScannerState.Ready, scanner.State);
            }
        }

        [Fact]
        public void RegionOfInterest_SetIsNotSupportedClearSucceeds()
        {
            using (Scanner scanner = Load(true))
            {
                Assert.False(scanner.SetRegionOfInterestByPreviewScan(new ViewerObject(scanner.ViewerForScannerRendering)));
                Assert.True(scanner.ClearRegionOfInterest());
            }
        }

        [Theory]
        [InlineData(0, 1107, "12", "Warning: Scanner: Please replace the lamp within 12 hours.")]
        [InlineData(0, 1106, null, "Warning: Scanner: Please replace the filter pads.")]
        [InlineData(1, 1102, null, "Error: Scanner: Axis calibration failed: a value was exceeded.")]
        [InlineData(2, 1000, null, "Fatal error: Scanner: messageID=1000 There are hardware problems.")]
        [InlineData(1, 4711, "a", "Error: Scanner: DentalScannerBRILETOR: messageID=4711\n Argument0: a ")]
        [InlineData(3, 1001, null, null)]
        public void AdaptorMessage_ShowsCaptionByTypeAndTranslatedText(int messageType, int messageID, string argument, string expected)
        {
            using (Scanner scanner = Load(false))
            {
                List<string> arguments = argument == null ? null : new List<string> { argument };
                string shown = ConsoleOutput(() => scanner.AdaptorMessage(messageType, messageID, arguments));
                // The message box writes caption, ": " and text as one line, hence the appended
                // newline; an empty string means nothing was shown.
                Assert.Equal(expected == null ? "" : expected + Environment.NewLine, shown);
            }
        }

        [Fact]
        public void AdaptorMessage_MatchingDeviationRequestsRecalibration()
        {
            using (Scanner scanner = Load(true))
            {
                ConsoleOutput(() => scanner.AdaptorMessage(0, 2001, null));
                Assert.Equal(CalibrationState.Warning, scanner.CalibrationCheck());
            }
        }

        [Theory]
        [InlineData(2, 1, 0.5, 0.75)]
        [InlineData(2, 1, 1.5, 1.0)]
        [InlineData(2, 1, -0.5, 0.5)]
        [InlineData(2, -1, 0.5, 0.25)]
        [InlineData(2, 3, 0.5, 1.0)]
        [InlineData(0, 0, 0.5, 0.0)]
        public void AdaptorScanProgress_AddsClampedStepProgressToStepsDone(int stepCount, int stepsDone, double stepProgress, double expected)
        {
            using (Scanner scanner = Load(false))
            {
                Field("m_ScanProgressMainStepCount").SetValue(scanner, stepCount);
                Field("m_ScanProgressMainStepsDone").SetValue(scanner, stepsDone);
                double reported = double.NaN;
                scanner.DentalScannerScanProgressChanged += (sender, value) => reported = value;
                // The rows expect (steps done + step progress clamped to 0..1) / step count, e.g.
                // (1 + 0.5) / 2 = 0.75 and (1 + 1) / 2 = 1.0 for 1.5. Steps done of -1 give 0.25,
                // as if counted as 0, three steps done of two give 1.0, and a step count of 0
                // gives 0.0.
                scanner.AdaptorScanProgress(stepProgress);
                Assert.Equal(expected, reported);
            }
        }

        [Fact]
        public void ScannerEventLog_WritesHeaderOnceThenMessagesOnlyWhileDebugFlagIsOn()
        {
            string previous = Viewer.TemporaryDirectory;
            // A fresh directory ensures the log file cannot exist before the first call.
            Viewer.TemporaryDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string log = Path.Combine(Viewer.TemporaryDirectory, "DentalScannerBRILETOR.log");
            try
            {
                // The debug flag is off here, so the call must not create the file.
                Scanner.ScannerEventLog("off");
                Assert.False(File.Exists(log));
                ConfigBase.ApplicationSettings.Debug_ScannerWriteLogFile = true;
                Scanner.ScannerEventLog("first");
                Scanner.ScannerEventLog("second");
                string[] lines = File.ReadAllLines(log);
                // One header line, written on the first call with the flag on, followed by one
                // line per message; each line ends with "] : " and the text.
                Assert.Equal(3, lines.Length);
                Assert.EndsWith("] : DentalScannerBRILETOR - Event Log Started with version " + Viewer.BuildSystemString, lines[0]);
                Assert.EndsWith("] : first", lines[1]);
                Assert.EndsWith("] : second", lines[2]);
            }
            finally
            {
                // The flag and TemporaryDirectory are static, so they are restored even when an
                // assertion fails.
                ConfigBase.ApplicationSettings.Debug_ScannerWriteLogFile = false;
                Directory.Delete(Viewer.TemporaryDirectory, true);
                Viewer.TemporaryDirectory = previous;
            }
        }

        [Fact]
        public void SetCameraMode_RestartsLiveImageInNewModeAndPictureTurnsFixationOff()
        {
            using (Scanner scanner = Load(true))
            {
                scanner.SetCameraMode(CameraMode.Live, Rect.Empty);
                // Live mode runs live image type 1, and Picture mode type 0.
                Assert.Equal(1, IScanner.LiveImageType);
                scanner.IsScanHolderFixationActive = true;
                scanner.SetCameraMode(CameraMode.Picture, Rect.Empty);
                Assert.Equal(0, IScanner.LiveImageType);
                Assert.False(IScanner.ScanHolderFixation);
                // Switching to Picture turns the plug-in's fixation off as well as the device's.
                Assert.False(scanner.IsScanHolderFixationActive);
            }
        }

        [Fact]
        public void SetCameraMode_FitsLiveImageIntoRectAndEmptyRectRestoresStandardPlacement()
        {
            DentalScannerSettingsProviderBRILETOR settings = Scanner.ScannerSettings;
            int maxWidth = settings.DentalScanner_BRILETOR_LiveImageMaxWidth;
            // A maximum width of 400 is set so that the expected placements below hold whatever
            // the shared settings held; the old value is restored in finally.
            settings.DentalScanner_BRILETOR_LiveImageMaxWidth = 400;
            try
            {
                using (Scanner scanner = Load(true))
                {
                    scanner.SetCameraMode(CameraMode.Picture, new Rect(0, 0, 200, 100));
                    // In a 200 by 100 rect the image is expected to be 100 by 100 at left 50, top
                    // 0: (200 - 100) / 2 = 50 puts it at the horizontal middle.
                    Assert.Equal(new[] { 50, 0, 100, 100 }, Placement(scanner));
                    scanner.SetCameraMode(CameraMode.Picture, Rect.Empty);
                    // With an empty rect the size stays 100 by 100 but the image moves to the
                    // standard placement at left 0, top 70.
                    Assert.Equal(new[] { 0, 70, 100, 100 }, Placement(scanner));
                }
            }
            finally
            {
                settings.DentalScanner_BRILETOR_LiveImageMaxWidth = maxWidth;
            }
        }

        [Fact]
        public void ScanHolderFixationChange_RestartsOnlyShowingLiveImage()
        {
            using (Scanner scanner = Load(true))
            {
                scanner.IsScanHolderFixationActive = true;
                // Changing fixation while no live image shows leaves the device's live image
                // stopped at -1.
                Assert.Equal(-1, IScanner.LiveImageType);
                scanner.SetCameraMode(CameraMode.Live, Rect.Empty);
                Assert.True(IScanner.ScanHolderFixation);
                scanner.IsScanHolderFixationActive = false;
                // Turning fixation off while the Live image shows restarts it in the same type
                // with fixation off.
                Assert.Equal(1, IScanner.LiveImageType);
                Assert.False(IScanner.ScanHolderFixation);
            }
        }

        [Fact]
        public void CurrentRawModels_NewEmptyListEachCallAndEmptyScanBox()
        {
            using (Scanner scanner = Load(false))
            {
                List<ViewerObject> models = scanner.CurrentRawModels;
                Assert.Empty(models);
                // Each call is expected to build a new empty list, so a caller's changes to one
                // list do not show up in the next.
                Assert.NotSame(models, scanner.CurrentRawModels);
                Assert.Equal(ABox3.EmptyBox, scanner.CurrentModelScanBox);
            }
        }

        [Fact]
        public void Dispose_StopsLiveImageAndClosesScanner()
        {
            // No using block here: the asserts need to run after Dispose.
            Scanner scanner = Load(true);
            scanner.SetCameraMode(CameraMode.Live, Rect.Empty);
            scanner.Dispose();
            Assert.False(scanner.IsScannerPresent);
            Assert.False(IScanner.IsOpen);
            // Dispose is expected to stop the live image before closing, leaving the device's type
            // at -1.
            Assert.Equal(-1, IScanner.LiveImageType);
        }
    }
}
