/*
 * Adapts a BRILETOR scanner, reached through unmanaged interface pointers, to the
 * DentalScannerBase contract. Long operations such as calibration run on a thread-pool worker
 * while the calling thread polls shared flags (m_IsWorkingInBackground, m_AsyncScanRunning,
 * m_StopAsyncProcess) and keeps the UI pumping. Scanner messages arrive through AdaptorMessage,
 * which can raise the calibration flags that Calibrate and CalibrationCheck later report. Progress
 * arrives through AdaptorScanProgress, which folds per-step progress into one 0–1 value. Camera
 * mode changes recompute where the live image is drawn and restart it, and disposal tears the
 * scanner interfaces down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalScanner;
using Steinbichler;

namespace DentalScannerBRILETOR
{
	public unsafe partial class DentalScannerBRILETOR : DentalScannerBase
    {
        /// <summary>
        /// Typed view of the shared settings store; every read goes through GetSettings, so later
        /// changes to the settings are seen here too.
        /// </summary>
        static public DentalScannerSettingsProviderBRILETOR ScannerSettings
        { get { return GetSettings<DentalScannerSettingsProviderBRILETOR>(); } }

        /// <summary>
        /// Static, so the version header is written once per process, not once per scanner
        /// instance.
        /// </summary>
        private static bool s_eventLogStarted;

        /// <summary>
        /// Cancellation request read by the background scan; StopScan sets it, and Calibrate clears
        /// it before starting a new run.
        /// </summary>
        public bool m_StopAsyncProcess = false;
        /// <summary>
        /// StopScan polls this flag and returns only after it has been cleared.
        /// </summary>
        public bool m_AsyncScanRunning = false;

        /// <summary>
        /// Set by AdaptorMessage for message types 1 and 2, the error and fatal-error dialogs.
        /// </summary>
        private bool m_anyErrorOnInit = false;
        
        /// <summary>
        /// Half-turn rotation about the X axis, built in the constructor.
        /// </summary>
        private Matrix4 m_ScanZOrientationSwap;

        /// <summary>
        /// Raised by AdaptorMessage for recalibration-related message IDs; CalibrationCheck turns
        /// it into CalibrationState.Warning.
        /// </summary>
        private bool m_ScannerNeedCalibration;
        /// <summary>
        /// Reset at the start of Calibrate and set by AdaptorMessage for IDs 1100–1104 or by a
        /// failed queue; decides whether Calibrate returns Ok or Error.
        /// </summary>
        private bool m_AnyCalibrationErrors;
        private bool m_StartLiveImage;
        private bool m_ShowLiveImage;
        private bool m_LiveImageDirty;

        private unsafe TextureDescriptor* m_pCameraTexDesc;

        private unsafe Images32* m_pImages;

        private DateTime m_timeOfLastCameraUpdate;

        private unsafe BRILETORLiveImageCallback* m_pLiveImageCallback;

        private int m_NewLiveImageUpdateRate;

        private bool m_GdiActive;

        private double m_maxExposureRange;
               
        /// <summary>
        /// 0 for Picture, 1 for Live, any other camera mode 2; set in OnCameraModeSet.
        /// </summary>
        private int m_liveModeType;
        /// <summary>
        /// -1 until a live image type has been chosen.
        /// </summary>
        private int m_currentLiveImageType;
        private int m_LiveImageWidth;
        private int m_LiveImageHeight;
        /// <summary>
        /// Size and top-left corner of the on-screen area the live image is drawn into, recomputed
        /// in OnCameraModeSet.
        /// </summary>
        private int m_RendererLiveImageWidth;
        private int m_RendererLiveImageHeight;
        private int m_RendererTopLeftX;
        private int m_RendererTopLeftY;
        private bool m_ShowStandardLiveImage;
        private int m_LiveImageMaxWidth;

        private bool m_ReallocatePointClouds;
        private int m_numOfScannedPointClouds;
                
        private int m_scanType;
        private double m_RangeImagePointDistance;
        private int m_matchType;
        private int m_mesherType;
                                
        /// <summary>
        /// Backing field for State; Calibrate writes it directly and raises the change event
        /// itself.
        /// </summary>
        private ScannerState m_State;

        private DentalScanDescription m_ScanDescription;

        /// <summary>
        /// Scans of the current model; CurrentRawModels and CurrentModelScanBox both read from this
        /// list.
        /// </summary>
        private readonly List<DentalScannerBRILETORSingleScan> m_currentModelScans = new List<DentalScannerBRILETORSingleScan>();

        private unsafe PointClouds* m_pPointClouds;
        
        private unsafe IScanner* m_pScanner;
        private unsafe IMatcher* m_pMatcher;
        private unsafe IMesh* m_pMesh;
        private unsafe BRILETORMessageHandler* m_pMessageHandler;
        
        private unsafe BRILETORProgressCallback* m_pBRILETORProgressCallback;

        private RegionOfInterestObject m_roi;

        private unsafe AsyncOperationWatchDog* m_pWD;

        /// <summary>
        /// Together with m_ScanProgressCallbackProgress, these feed UpdateScanProgress: the number
        /// of main steps, how many are done, and the fraction of the current step.
        /// </summary>
        private int m_ScanProgressMainStepCount;
        private int m_ScanProgressMainStepsDone;
        private double m_ScanProgressCallbackProgress;

        /// <summary>
        /// Handshake with the thread-pool worker: Calibrate sets it before queueing and waits for
        /// it to turn false again.
        /// </summary>
        private bool m_IsWorkingInBackground;

        public unsafe DentalScannerBRILETOR()
        {
            ScannerEventLog("ScannerBRILETOR constructor");
            base.PointCloudRenderingSize = 0.1;
            // Starts in Error, and only moves to other states through later initialisation or
            // operations.
            m_State = ScannerState.Error;
            m_ScannerNeedCalibration = false;
            m_StartLiveImage = false;
            m_ShowLiveImage = false;
            m_pCameraTexDesc = null;
            m_NewLiveImageUpdateRate = 100;
            m_pImages = null;
            m_IsScanHolderFixationActive = false;
            // The live image and its renderer area all start as squares of the configured maximum
            // width.
            m_LiveImageMaxWidth = ScannerSettings.DentalScanner_BRILETOR_LiveImageMaxWidth;
            m_ShowStandardLiveImage = true;
            m_liveModeType = 0;
            m_currentLiveImageType = -1;
            m_LiveImageWidth = ScannerSettings.DentalScanner_BRILETOR_LiveImageMaxWidth;
            m_LiveImageHeight = ScannerSettings.DentalScanner_BRILETOR_LiveImageMaxWidth;
            m_RendererLiveImageWidth = ScannerSettings.DentalScanner_BRILETOR_LiveImageMaxWidth;
            m_RendererLiveImageHeight = ScannerSettings.DentalScanner_BRILETOR_LiveImageMaxWidth;
            m_RendererTopLeftX = 0;
            // Same default offset that OnCameraModeSet restores when it is given an empty
            // rectangle.
            m_RendererTopLeftY = 70;
            m_pScanner = null;
            m_pMatcher = null;
            m_pMesh = null;
            m_pMessageHandler = null;
            m_pLiveImageCallback = null;
            m_pBRILETORProgressCallback = null;
            m_pPointClouds = null;
            m_scanType = -1;
            m_matchType = 0;
            m_mesherType = 0;
            m_RangeImagePointDistance = 0.055;
            m_numOfScannedPointClouds = 0;
            m_GdiActive = false;
            // π as a float constant, i.e. a half turn about the X axis through the origin.
            m_ScanZOrientationSwap = Matrix4.Rotation(new Vec3(1.0, 0.0, 0.0), 3.1415927410125732, new Vec3(0.0, 0.0, 0.0));
            m_roi = null;
            m_pWD = null;
        }

        /// <summary>
        /// Managed and unmanaged release share one path: both end in
        /// DestroyScannerInterfaceIfNecessary.
        /// </summary>
        private void ReleaseManagedResources()
        {
            ReleaseUnmanagedResources();
        }

        private void ReleaseUnmanagedResources()
        {
            DestroyScannerInterfaceIfNecessary();
        }

        /// <summary>
        /// Blocks the caller in 100 ms sleeps until the background scan clears m_AsyncScanRunning.
        /// It then resets progress to 0 and sets Ready through the State setter. With no scan
        /// running it does nothing and still returns true.
        /// </summary>
        public override bool StopScan()
        {
            if (m_AsyncScanRunning)
            {
                m_StopAsyncProcess = true;
                do
                {
                    Thread.Sleep(100);
                }
                while (m_AsyncScanRunning);
                InvokeDentalScannerScanProgressChanged(0.0);
                State = ScannerState.Ready;
            }
            return true;
        }

        public override bool PauseScan()
        {
            return false;
        }

        public override bool MoveTo(int a, int b)
        {
            return false;
        }

        /// <summary>
        /// Invalid without a scanner. Warning once any message has raised m_ScannerNeedCalibration;
        /// nothing shown here clears that flag again.
        /// </summary>
        public override CalibrationState CalibrationCheck()
        {
            if (!IsScannerPresent)
            {
                return CalibrationState.Invalid;
            }
            return (!m_ScannerNeedCalibration) ? CalibrationState.Ok : CalibrationState.Warning;
        }

        /// <summary>
        /// Runs DoCalibrationAsync on the thread pool and waits for it on the calling thread,
        /// returning Ok or Error from m_AnyCalibrationErrors. The live image is stopped first and
        /// restarted on every exit except a failed queue, and the state is forced back to Ready on
        /// each exit.
        /// </summary>
        public override CalibrationState Calibrate()
        {
            if (!IsScannerPresent)
            {
                return CalibrationState.Invalid;
            }
            ScannerEventLog("Calibrate ...");
            StopBRILETORLiveImage();
            m_StopAsyncProcess = false;
            // One main step, so the worker's 0–1 callback progress maps directly onto the overall
            // progress bar.
            m_ScanProgressMainStepCount = 1;
            m_ScanProgressMainStepsDone = 0;
            AdaptorScanProgress(0.0);
            m_State = ScannerState.Calibration;
            InvokeDentalScannerStateChanged();
            // Takes the viewer out of idle mode and forces a redraw, so that progress and state
            // changes show during the wait.
            base.ViewerForScannerRendering.IdleMode = false;
            base.ViewerForScannerRendering.EnforceDrawLater();
            try
            {
                m_AnyCalibrationErrors = false;
                m_IsWorkingInBackground = true;
                // QueueUserWorkItem returns false when the item cannot be queued. The flag is
                // cleared then, because no worker will ever clear it.
                if (!ThreadPool.QueueUserWorkItem(DoCalibrationAsync))
                {
                    m_IsWorkingInBackground = false;
                    ErrorReporting.HandleException(new DentalScannerException("ThreadPool-QueueError: "), false);
                    if (m_State != ScannerState.Ready)
                    {
                        m_State = ScannerState.Ready;
                        InvokeDentalScannerStateChanged();
                    }
                    return CalibrationState.Error;
                }
                // Pumping Windows Forms messages keeps the UI responsive, and lets message boxes
                // raised by AdaptorMessage show while the worker runs.
                while (m_IsWorkingInBackground)
                {
                    Thread.Sleep(100);
                    System.Windows.Forms.Application.DoEvents();
                }
            }
            catch (Exception x)
            {
                // Exception path: restores the same post-calibration state as the normal path and
                // reports Error regardless of the worker's result.
                m_IsScanHolderFixationActive = false;
                StartBRILETORLiveImage();
                InvokeDentalScannerScanProgressChanged(0.0);
                m_AnyCalibrationErrors = true;
                m_IsWorkingInBackground = false;
                if (m_State != ScannerState.Ready)
                {
                    m_State = ScannerState.Ready;
                    InvokeDentalScannerStateChanged();
                }
                ErrorReporting.HandleException(new DentalScannerException("ThreadPool-QueueError: ", x), false);
                return CalibrationState.Error;
            }
            if (m_State != ScannerState.Ready)
            {
                m_State = ScannerState.Ready;
                InvokeDentalScannerStateChanged();
            }
            m_IsScanHolderFixationActive = false;
            StartBRILETORLiveImage();
            InvokeDentalScannerScanProgressChanged(0.0);
            // The flag may have been set by AdaptorMessage while the worker ran, for IDs
            // 1100–1104.
            return (!m_AnyCalibrationErrors) ? CalibrationState.Ok : CalibrationState.Error;
        }

        public override bool SimulateScanningForDebugging()
        {
            return false;
        }

        /// <summary>
        /// IsRegionOfInterestSupported returns false in this class, so the first check returns
        /// false and the box below is not built. Where support is on, the box is taken from the
        /// XY-oriented bounds of the preview scan. It is widened by 3, 3 and 30 along its axes,
        /// moved into the object's local frame, and then turned a half turn about X.
        /// </summary>
        public override bool SetRegionOfInterestByPreviewScan(ViewerObject before, ViewerObject after)
        {
            if (!IsRegionOfInterestSupported)
            {
                return false;
            }
            if (after == null)
            {
                return false;
            }
            if (after.VertexCount <= 0)
            {
                return false;
            }
            ClearRegionOfInterest();
            if (m_roi != null)
            {
                m_roi.Dispose();
                m_roi = null;
            }
            m_roi = new RegionOfInterestObject();
            if (IsRegionOfInterestSupported)
            {
                m_roi.oboxROI = after.GetBoundingBoxO_XY(Vec3.AxisZ);
                m_roi.oboxROI.ExtendAxisLengthOffset(3.0, 3.0, 30.0);
                m_roi.oboxROI = m_roi.oboxROI.GetTransformed(after.MatrixToWorld.Inverse());
                Vec3 origin = new Vec3(0.0, 0.0, 0.0);
                Vec3 axis = new Vec3(1.0, 0.0, 0.0);
                Matrix4 matrixRot = Matrix4.Rotation(axis, -3.1415927410125732, origin);
                m_roi.oboxROI = m_roi.oboxROI.GetTransformed(matrixRot);
            }
            return true;
        }

        /// <summary>
        /// The "before" scan plays no part in the two-argument overload, so null is passed for it.
        /// </summary>
        public override bool SetRegionOfInterestByPreviewScan(ViewerObject after)
        {
            return SetRegionOfInterestByPreviewScan(null, after);
        }

        /// <summary>
        /// Safe to call repeatedly: it disposes only when a region exists, and always reports
        /// success.
        /// </summary>
        public override bool ClearRegionOfInterest()
        {
            if (m_roi != null)
            {
                m_roi.Dispose();
                m_roi = null;
            }
            return true;
        }

        public override DevelopmentState ScannerDevelopmentState
        {
            get
            {
                return DevelopmentState.Production;
            }
        }

        public override bool ScannerDeliversTrianglePatchesInsteadOfPointClouds
        {
            get
            {
                return false;
            }
        }

        public override bool ScannerAllowUsingScanManagerInfo
        {
            get
            {
                return true;
            }
        }

        public override int ScannerManagerVersion1Derived
        {
            get
            {
                return 3;
            }
        }

        public override bool IsScanDataTriangulationRequired
        {
            get
            {
                return true;
            }
        }

        public override string DisplayName
        {
            get
            {
                return "BRILETORScanner";
            }
        }

        public override bool NaturalTeethScanning
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public override ScannerType ScannerType
        {
            get
            {
                return ScannerType.BRILETOR;
            }
        }

        public override bool HasZAxisOrientation
        {
            get
            {
                return true;
            }
        }

        public override bool IsProgressEventSupported
        {
            get
            {
                return true;
            }
        }

        public override bool IsMeshingProgressSupported
        {
            get
            {
                return true;
            }
        }

        public override bool IsCalibrationProgressSupported
        {
            get
            {
                return true;
            }
        }

        public override bool IsContactPointScanningSupported
        {
            get
            {
                return true;
            }
        }

        public override double ScanProgress
        {
            get
            {
                return 0.0;
            }
        }

        public override bool IsRegionOfInterestSupported
        {
            get
            {
                return false;
            }
        }

        public override bool IsScannerNetworkPossible
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers cannot change m_currentModelScans; the scan
        /// objects themselves are shared, not copied.
        /// </summary>
        public override List<ViewerObject> CurrentRawModels
        {
            get
            {
                List<ViewerObject> list = new List<ViewerObject>();
                foreach (DentalScannerBRILETORSingleScan currentModelScan in m_currentModelScans)
                {
                    list.Add(currentModelScan);
                }
                return list;
            }
        }

        public override List<CameraMode> ScannerSupportedCameraAjustmentModes
        {
            get
            {
                List<CameraMode> list = new List<CameraMode>();
                list.Add(CameraMode.Picture);
                list.Add(CameraMode.Live);
                return list;
            }
        }

        public override CameraMode DefaultCameraMode
        {
            get
            {
                return CameraMode.Picture;
            }
        }

        public override bool ScannerSupportsModelAdjustmentOverCamera
        {
            get
            {
                return true;
            }
        }

        public override bool SupportsSingleScanFromCurrentView
        {
            get
            {
                return true;
            }
        }

        public override bool HasBrightness
        {
            get
            {
                return true;
            }
        }

        public override bool IsCameraPreviewAvailable
        {
            get
            {
                return true;
            }
        }

        public override bool IsAutoConnectSupported
        {
            get
            {
                return true;
            }
        }

        public override bool OmitCuttingOnRawData
        {
            get
            {
                return DentalScannerBRILETOR.ScannerSettings.DentalScanner_BRILETOR_OmitCuttingOnRawData;
            }
        }

        /// <summary>
        /// Raises the state-changed event only when the value actually changes.
        /// </summary>
        public override ScannerState State
        {
            get
            {
                return m_State;
            }
            set
            {
                if (m_State != value)
                {
                    m_State = value;
                    InvokeDentalScannerStateChanged();
                }
            }
        }

        /// <summary>
        /// Union of all scan bounding boxes; with no scans it stays ABox3.EmptyBox.
        /// </summary>
        public ABox3 CurrentModelScanBox
        {
            get
            {
                ABox3 box = ABox3.EmptyBox;
                foreach (DentalScannerBRILETORSingleScan currentModelScan in m_currentModelScans)
                {
                    box.ExtendBy(currentModelScan.BoundingBox);
                }
                return box;
            }
        }

        public override bool SetSelectionByPolygon(List<PolygonSelectionGroup> polygonSelectionGroups)
        {
            return false;
        }

        /// <summary>
        /// Entry point for the scanner's step progress; it stores the fraction and recomputes the
        /// overall value at once.
        /// </summary>
        public void AdaptorScanProgress(double progress)
        {
            m_ScanProgressCallbackProgress = progress;
            UpdateScanProgress();
        }

        /// <summary>
        /// Overall progress is (steps done + current step fraction) / step count, with every input
        /// clamped first. For example 4 steps, 1 done and a callback of 0.5 give (1 + 0.5) / 4 =
        /// 0.375. Zero steps report 0, and all steps done report 1 whatever the callback says.
        /// </summary>
        public void UpdateScanProgress()
        {
            double stepProgress = m_ScanProgressCallbackProgress;
            if (stepProgress < 0.0)
            {
                stepProgress = 0.0;
            }
            else if (stepProgress > 1.0)
            {
                stepProgress = 1.0;
            }
            int stepCount = m_ScanProgressMainStepCount;
            int stepsDone = m_ScanProgressMainStepsDone;
            if (stepsDone < 0)
            {
                stepsDone = 0;
            }
            else if (stepsDone > stepCount)
            {
                stepsDone = stepCount;
            }
            double totalProgress;
            if (stepCount == 0)
            {
                totalProgress = 0.0;
            }
            else if (stepsDone == stepCount)
            {
                totalProgress = 1.0;
            }
            else
            {
                totalProgress = (stepsDone + stepProgress) / stepCount;
                if (totalProgress < 0.0)
                {
                    totalProgress = 0.0;
                }
                else if (totalProgress > 1.0)
                {
                    totalProgress = 1.0;
                }
            }
            InvokeDentalScannerScanProgressChanged(totalProgress);
        }

        /// <summary>
        /// Builds one localized text from the message ID, updates the calibration flags as a side
        /// effect, then shows a dialog chosen by messageType: 0 warning, 1 error, 2 fatal. Any
        /// other type only updates the flags.
        /// </summary>
        public void AdaptorMessage(int messageType, int messageID, List<string> arguments)
        {
            string text = ConfigBase.Translation["briletorSteinbichlerScanner"];
            // 1105 only marks calibration as needed; its warning dialog is suppressed below.
            if (messageID == 1105)
            {
                text += ConfigBase.Translation["briletorPleaseRecalibrateAxes"];
                m_ScannerNeedCalibration = true;
            }
            else if (messageID == 1106)
            {
                if (arguments != null && arguments.Count > 0)
                {
                    text += ConfigBase.Translation.StringFormat("briletorPleaseReplaceFilterPads1", arguments[0]);
                }
                else
                {
                    text += ConfigBase.Translation["briletorPleaseReplaceFilterPads2"];
                }
            }
            else if (messageID == 1100)
            {
                text += ConfigBase.Translation["briletorErrorNoAxisPositionsConfigured"];
                m_AnyCalibrationErrors = true;
                m_ScannerNeedCalibration = true;
            }
            else if (messageID == 1101)
            {
                text += ConfigBase.Translation["briletorErrorPositionsForUserCalibrationInvalid"];
                m_AnyCalibrationErrors = true;
                m_ScannerNeedCalibration = true;
            }
            else if (messageID == 1102)
            {
                text += ConfigBase.Translation["briletorErrorAxisCalibrationFailedExceededValue"];
                m_AnyCalibrationErrors = true;
                m_ScannerNeedCalibration = true;
            }
            else if (messageID == 1103)
            {
                text += ConfigBase.Translation["briletorErrorAxisCalibrationFailedLowFillFactor"];
                m_AnyCalibrationErrors = true;
                m_ScannerNeedCalibration = true;
            }
            else if (messageID == 1104)
            {
                text += ConfigBase.Translation["briletorErrorAxisCalibrationFailedLowOverlap"];
                m_AnyCalibrationErrors = true;
                m_ScannerNeedCalibration = true;
            }
            else if (messageID == 2001)
            {
                text = text + "messageID=2001 " + ConfigBase.Translation["briletorErrorStandardDeviationMatchingExceeded"];
                m_ScannerNeedCalibration = true;
            }
            else if (messageID == 1)
            {
                text += ConfigBase.Translation["briletorSteinbichlerDongleIssue"];
            }
            else if (messageID == 1000)
            {
                text = text + "messageID=1000 " + ConfigBase.Translation["briletorHardwareProblems"];
            }
            else if (messageID == 1001)
            {
                text = text + "messageID=1001 " + ConfigBase.Translation["briletorCommunicationWithSensorFailed"];
            }
            else if (messageID == 100)
            {
                text = text + "messageID=100 " + ConfigBase.Translation["briletorDirNotExist"];
                // Each argument is appended on its own line with its index, e.g. "Argument0: ...".
                int i = 0;
                if (arguments != null && i < arguments.Count)
                {
                    do
                    {
                        text = text + "\n Argument" + i + ": " + arguments[i] + " ";
                    }
                    while (++i < arguments.Count);
                }
            }
            else if (messageID == 1107)
            {
                if (arguments != null && arguments.Count > 0)
                {
                    text += ConfigBase.Translation.StringFormat("briletorPleaseReplaceLamp1", arguments[0]);
                }
                else
                {
                    text += ConfigBase.Translation["briletorPleaseReplaceLamp2"];
                }
            }
            else if (arguments != null && arguments.Count >= 0)
            {
                text = text + "DentalScannerBRILETOR: messageID=" + messageID;
                int j = 0;
                if (j < arguments.Count)
                {
                    do
                    {
                        text = text + "\n Argument" + j + ": " + arguments[j] + " ";
                    }
                    while (++j < arguments.Count);
                }
            }
            switch (messageType)
            {
                case 0:
                    if (messageID != 1105)
                    {
                        ExoMessageBox.Show(text, ConfigBase.Translation["briletorWarning"], MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    break;
                case 1:
                    // Types 1 and 2 mark the initialisation as failed even when the message comes
                    // in after initialisation.
                    m_anyErrorOnInit = true;
                    ExoMessageBox.Show(text, ConfigBase.Translation["briletorError"], MessageBoxButton.OK, MessageBoxImage.Hand);
                    break;
                case 2:
                    m_anyErrorOnInit = true;
                    ExoMessageBox.Show(text, ConfigBase.Translation["briletorFatalError"], MessageBoxButton.OK, MessageBoxImage.Hand);
                    break;
            }
        }

        /// <summary>
        /// Appends a timestamped line to DentalScannerBRILETOR.log in the viewer's temporary
        /// directory, but only when one of three debug settings is on. Any I/O error is swallowed,
        /// so logging can never break a scanner operation.
        /// </summary>
        public static void ScannerEventLog(string message)
        {
            if (ConfigBase.ApplicationSettings.Debug_ScannerRegistrationSaveTemporaryFiles || ConfigBase.ApplicationSettings.Debug_ScannerCreateModelSaveTemporaryFiles || ConfigBase.ApplicationSettings.Debug_ScannerWriteLogFile)
            {
                try
                {
                    if (message == null)
                    {
                        message = "";
                    }
                    DateTime now = DateTime.Now;
                    // The invariant culture keeps the timestamp format the same on every locale.
                    string text = now.ToString("yyyy-MM-dd-HH-mm-ss,ffff", CultureInfo.InvariantCulture);
                    if (!s_eventLogStarted)
                    {
                        // The flag is set before the recursive call, so that call skips this
                        // block. The header line is written first, then the original message.
                        s_eventLogStarted = true;
                        ScannerEventLog("DentalScannerBRILETOR - Event Log Started with version " + Viewer.BuildSystemString);
                    }
                    // Opened for append with shared read/write, so other readers or writers of the
                    // log do not block this write.
                    using (StreamWriter streamWriter = new StreamWriter(File.Open(Path.Combine(Viewer.TemporaryDirectory, "DentalScannerBRILETOR.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                    {
                        streamWriter.WriteLine("[t=" + text + "] : " + message);
                        streamWriter.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Restarts the live image only while it is being shown, so the new fixation setting takes
        /// effect.
        /// </summary>
        protected override void OnScanHolderFixationActiveChanged()
        {
            if (m_ShowLiveImage)
            {
                StartBRILETORLiveImage();
            }
        }

        /// <summary>
        /// An empty rectangle restores the default layout. Otherwise the live image is fitted into
        /// the rectangle, centred and keeping its aspect ratio. The live image is restarted only
        /// when the mode actually changes.
        /// </summary>
        protected override bool OnCameraModeSet(DentalScanner.CameraMode newMode, DentalScanner.CameraMode oldMode, Rect rect)
        {
            if (rect.IsEmpty)
            {
                m_ShowStandardLiveImage = true;
                m_RendererTopLeftX = 0;
                m_RendererTopLeftY = 70;
            }
            else
            {
                m_ShowStandardLiveImage = false;
                m_RendererLiveImageWidth = (int)rect.Width;
                m_RendererLiveImageHeight = (int)rect.Height;
                Point topLeft = rect.TopLeft;
                int x = (int)topLeft.X;
                m_RendererTopLeftX = x;
                int y = (int)topLeft.Y;
                m_RendererTopLeftY = y;
                // Fit example: a 800×600 rectangle at (0,0) with a 1000×1000 image gives centre
                // (400,300), scaleX 400/500 = 0.8 and scaleY 300/500 = 0.6. The smaller scale
                // wins, so the image is drawn at 600×600 with its top-left at (100,0).
                double centerX = m_RendererLiveImageWidth * 0.5 + x;
                double centerY = m_RendererLiveImageHeight * 0.5 + y;
                double imageLeft = centerX - m_LiveImageWidth * 0.5;
                double imageTop = centerY - m_LiveImageHeight * 0.5;
                double scaleX = 1.0;
                double imageHalfWidth = Math.Abs(imageLeft - centerX);
                // A zero image size would divide by zero, so its scale stays 1.
                if (imageHalfWidth > 0.0)
                {
                    scaleX = Math.Abs(x - centerX) / imageHalfWidth;
                }
                double scaleY = 1.0;
                double imageHalfHeight = Math.Abs(imageTop - centerY);
                if (imageHalfHeight > 0.0)
                {
                    scaleY = Math.Abs(y - centerY) / imageHalfHeight;
                }
                double scale;
                // The smaller of the two scales is used, so the image fits inside the rectangle in
                // both directions.
                if (scaleX >= scaleY)
                {
                    scale = scaleY;
                }
                else
                {
                    scale = scaleX;
                }
                m_RendererLiveImageWidth = (int)(m_LiveImageWidth * scale);
                m_RendererLiveImageHeight = (int)(m_LiveImageHeight * scale);
                m_RendererTopLeftX = (int)(centerX - m_RendererLiveImageWidth * 0.5);
                m_RendererTopLeftY = (int)(centerY - m_RendererLiveImageHeight * 0.5);
            }
            if (newMode != oldMode)
            {
                switch (newMode)
                {
                    case CameraMode.Picture:
                        m_liveModeType = 0;
                        // Picture mode turns scan-holder fixation off; any mode other than Picture
                        // or Live turns it on.
                        m_IsScanHolderFixationActive = false;
                        break;
                    case CameraMode.Live:
                        m_liveModeType = 1;
                        break;
                    default:
                        m_liveModeType = 2;
                        m_IsScanHolderFixationActive = true;
                        break;
                }
                StartBRILETORLiveImage();
            }
            return true;
        }

        /// <summary>
        /// Turns an orientation matrix into two degree values: posX is the tilt of the matrix's Z
        /// row away from world Z, and posY is a turn about Z measured from world Y. Returns true
        /// only when the tilt lies between 0 and 120 degrees.
        /// </summary>
        private bool ComputeAngles(Matrix4 mat, float* posX, float* posY)
        {
            Vec3 rowX = new Vec3(mat._00, mat._01, mat._02);
            rowX.Normalize();
            Vec3 rowY = new Vec3(mat._10, mat._11, mat._12);
            rowY.Normalize();
            Vec3 rowZ = new Vec3(mat._20, mat._21, mat._22);
            rowZ.Normalize();
            Vec3 axisX = new Vec3(1.0, 0.0, 0.0);
            Vec3 axisY = new Vec3(0.0, 1.0, 0.0);
            Vec3 axisZ = Vec3.AxisZ;
            // Angle between the normalised Z row and world Z, in degrees; acos keeps it between 0
            // and 180.
            double tiltAngle = Math.Acos(axisZ.Dot(rowZ)) * 180.0 / Math.PI;
            double angleY;
            // Tilts above 9 degrees are first undone by rotating the X row back onto the untilted
            // plane, then measured in plane. The direction of the tilt axis against Y is added to
            // that result.
            if (tiltAngle > 9.0)
            {
                Vec3 origin = new Vec3(0.0, 0.0, 0.0);
                Vec3 untiltedRowX = Matrix4.Rotation(rowZ, axisZ, origin).MultDirMatrix(rowX);
                double inPlaneAngle = Math.Acos(untiltedRowX.Dot(axisY)) * 180.0 / Math.PI;
                // At or below 9 degrees the raw acos angle is kept. Up to 175 degrees it is made
                // signed by the cross product's Z sign, giving 360 − a for clockwise turns. At 175
                // and above it snaps to 180.
                if (inPlaneAngle > 9.0)
                {
                    if (inPlaneAngle < 175.0)
                    {
                        Vec3 crossY = untiltedRowX.Cross(axisY);
                        crossY.Normalize();
                        if (crossY.Dot(axisZ) < 0.0)
                        {
                            inPlaneAngle = 360.0 - inPlaneAngle;
                        }
                    }
                    else
                    {
                        inPlaneAngle = 180.0;
                    }
                }
                Vec3 tiltAxis = axisZ.Cross(rowZ);
                tiltAxis.Normalize();
                double tiltAxisAngle = Math.Acos(axisY.Dot(tiltAxis)) * 180.0 / Math.PI;
                // The tilt-axis angle is negated when that axis lies within 90 degrees of world X.
                if (Math.Acos(axisX.Dot(tiltAxis)) * 180.0 / Math.PI < 90.0)
                {
                    tiltAxisAngle *= -1.0;
                }
                angleY = tiltAxisAngle + inPlaneAngle;
            }
            else
            {
                // Nearly upright matrices skip the untilting and measure the X row against Y
                // directly, with the same 9 and 175 degree rules.
                angleY = Math.Acos(rowX.Dot(axisY)) * 180.0 / Math.PI;
                if (angleY > 9.0)
                {
                    if (angleY < 175.0)
                    {
                        Vec3 crossY = rowX.Cross(axisY);
                        crossY.Normalize();
                        if (crossY.Dot(axisZ) < 0.0)
                        {
                            angleY = 360.0 - angleY;
                        }
                    }
                    else
                    {
                        angleY = 180.0;
                    }
                }
            }
            *posX = (float)tiltAngle;
            *posY = (float)angleY;
            // Rounds to whole degrees and wraps into 0–359. The division truncates toward zero, so
            // 725 gives 725 − 720 = 5, while −30 stays −30 here and becomes 330 below.
            int roundedAngleY = (int)Math.Floor(*posY + 0.5);
            roundedAngleY += roundedAngleY / -360 * 360;
            if (roundedAngleY < 0)
            {
                roundedAngleY += 360;
            }
            *posY = roundedAngleY;
            // Rounded values 331–344 are clamped to 330, and 345–359 are mapped to 0.
            if (roundedAngleY > 330.0 && roundedAngleY < 345.0)
            {
                *posY = 330f;
            }
            else if (roundedAngleY > 344.0 && roundedAngleY < 360.0)
            {
                *posY = 0f;
            }
            if (!(*posX > 120.0) && !(*posX < 0.0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reinterprets the raw buffers as Point3d and RowCol arrays and hands them to
        /// NormalEstimation, after making sure it is initialised. The returned pointer is cast back
        /// to doubles.
        /// </summary>
        private double* SimpleRangeImageNormalEstimation(double* pcPoints, int* rowcol, int validPoints, int pcHeight, int pcWidth, bool isPossiblyScanningRightNow)
        {
            NormalEstimation.EnsureInitialized();
            return (double*)NormalEstimation.EstimateRangeImageNormals((Point3d*)pcPoints, (RowCol*)rowcol, validPoints, pcWidth, pcHeight, 3, int.MaxValue);
        }

        /// <summary>
        /// Fits the view to the union of all current scans.
        /// </summary>
        private void ZoomToScans()
        {
            base.ViewerForScannerRendering.ZoomToBox(CurrentModelScanBox);
        }

        /// <summary>
        /// The attribute lets a corrupted-state exception from the unmanaged release reach this
        /// method's handling instead of bypassing it.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // The finally block runs even after the return, so base.Dispose(true) is always called
            // on this path. The finalizer path below does the same release with
            // base.Dispose(false).
            if (disposing)
            {
                try
                {
                    ReleaseManagedResources();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                ReleaseUnmanagedResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }
}
