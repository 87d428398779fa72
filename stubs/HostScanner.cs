// Stand-in for the host CAD program's scanner framework: the base class it loads scanner
// plug-ins through, their settings and the types they share. Not the host itself.
using System;
using System.Collections.Generic;
using System.Windows;
using DentalBaseDotNet;

namespace DentalScanner
{
    public enum ScannerState { Error, Ready, Calibration }

    public enum CalibrationState { Invalid, Ok, Warning, Error }

    public enum DevelopmentState { Production }

    public enum ScannerType { BRILETOR }

    public enum CameraMode { Picture, Live }

    public class PolygonSelectionGroup
    {
    }

    public class DentalScanDescription
    {
    }

    public class DentalScannerSettingsProviderBase
    {
    }

    public class DentalScannerException : Exception
    {
        public DentalScannerException(string message)
            : base(message)
        { }

        public DentalScannerException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }

    /// <summary>
    /// What the host asks of every scanner plug-in. The host creates the plug-in, hands it its
    /// viewer, calls Initialize once, and disposes it when done.
    /// </summary>
    public abstract class DentalScannerBase : IDisposable
    {
        private static readonly Dictionary<Type, DentalScannerSettingsProviderBase> s_settings = new Dictionary<Type, DentalScannerSettingsProviderBase>();

        private CameraMode m_CameraMode;

        protected bool m_IsScanHolderFixationActive;

        public event EventHandler DentalScannerStateChanged;

        public event EventHandler<double> DentalScannerScanProgressChanged;

        /// <summary>
        /// The host keeps one settings instance per settings type, created on first use.
        /// </summary>
        protected static T GetSettings<T>() where T : DentalScannerSettingsProviderBase, new()
        {
            lock (s_settings)
            {
                DentalScannerSettingsProviderBase settings;
                if (!s_settings.TryGetValue(typeof(T), out settings))
                {
                    settings = new T();
                    s_settings.Add(typeof(T), settings);
                }
                return (T)settings;
            }
        }

        public double PointCloudRenderingSize { get; set; }

        public Viewer ViewerForScannerRendering { get; set; }

        public bool IsScanHolderFixationActive
        {
            get
            {
                return m_IsScanHolderFixationActive;
            }
            set
            {
                m_IsScanHolderFixationActive = value;
                OnScanHolderFixationActiveChanged();
            }
        }

        /// <summary>
        /// The host sets the camera mode and the rect the camera image is drawn into.
        /// </summary>
        public bool SetCameraMode(CameraMode mode, Rect rect)
        {
            CameraMode oldMode = m_CameraMode;
            m_CameraMode = mode;
            return OnCameraModeSet(mode, oldMode, rect);
        }

        protected void InvokeDentalScannerStateChanged()
        {
            EventHandler handler = DentalScannerStateChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected void InvokeDentalScannerScanProgressChanged(double progress)
        {
            EventHandler<double> handler = DentalScannerScanProgressChanged;
            if (handler != null)
            {
                handler(this, progress);
            }
        }

        /// <summary>
        /// Called by the host once, after creating the plug-in and handing it its viewer.
        /// </summary>
        public abstract void Initialize();

        public abstract bool StopScan();
        public abstract bool PauseScan();
        public abstract bool MoveTo(int a, int b);
        public abstract CalibrationState CalibrationCheck();
        public abstract CalibrationState Calibrate();
        public abstract bool SimulateScanningForDebugging();
        public abstract bool SetRegionOfInterestByPreviewScan(ViewerObject before, ViewerObject after);
        public abstract bool SetRegionOfInterestByPreviewScan(ViewerObject after);
        public abstract bool ClearRegionOfInterest();
        public abstract bool SetSelectionByPolygon(List<PolygonSelectionGroup> polygonSelectionGroups);
        public abstract DevelopmentState ScannerDevelopmentState { get; }
        public abstract bool ScannerDeliversTrianglePatchesInsteadOfPointClouds { get; }
        public abstract bool ScannerAllowUsingScanManagerInfo { get; }
        public abstract int ScannerManagerVersion1Derived { get; }
        public abstract bool IsScanDataTriangulationRequired { get; }
        public abstract string DisplayName { get; }
        public abstract bool NaturalTeethScanning { get; set; }
        public abstract ScannerType ScannerType { get; }
        public abstract bool HasZAxisOrientation { get; }
        public abstract bool IsProgressEventSupported { get; }
        public abstract bool IsMeshingProgressSupported { get; }
        public abstract bool IsCalibrationProgressSupported { get; }
        public abstract bool IsContactPointScanningSupported { get; }
        public abstract double ScanProgress { get; }
        public abstract bool IsRegionOfInterestSupported { get; }
        public abstract bool IsScannerNetworkPossible { get; }
        public abstract List<ViewerObject> CurrentRawModels { get; }
        public abstract List<CameraMode> ScannerSupportedCameraAjustmentModes { get; }
        public abstract CameraMode DefaultCameraMode { get; }
        public abstract bool ScannerSupportsModelAdjustmentOverCamera { get; }
        public abstract bool SupportsSingleScanFromCurrentView { get; }
        public abstract bool HasBrightness { get; }
        public abstract bool IsCameraPreviewAvailable { get; }
        public abstract bool IsAutoConnectSupported { get; }
        public abstract bool OmitCuttingOnRawData { get; }
        public abstract ScannerState State { get; set; }
        protected abstract void OnScanHolderFixationActiveChanged();
        protected abstract bool OnCameraModeSet(CameraMode newMode, CameraMode oldMode, Rect rect);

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
