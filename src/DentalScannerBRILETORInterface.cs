using System;
using DentalBase;
using DentalScanner;
using Steinbichler;

namespace DentalScannerBRILETOR
{
    /// <summary>
    /// Native-side message handler of the scanner interface, held by pointer only.
    /// </summary>
    public struct BRILETORMessageHandler
    {
    }

    /// <summary>
    /// Native-side progress callback of the scanner interface, held by pointer only.
    /// </summary>
    public struct BRILETORProgressCallback
    {
    }

    /// <summary>
    /// Native-side live-image callback of the scanner interface, held by pointer only.
    /// </summary>
    public struct BRILETORLiveImageCallback
    {
    }

    public unsafe partial class DentalScannerBRILETOR
    {
        /// <summary>
        /// True while the scanner interface is open.
        /// </summary>
        public bool IsScannerPresent
        {
            get
            {
                return m_pScanner != null;
            }
        }

        /// <summary>
        /// Opens the scanner. An error message while opening closes it again and leaves the state
        /// at Error; otherwise the scanner is Ready.
        /// </summary>
        public override void Initialize()
        {
            m_pScanner = IScanner.Open(AdaptorMessage);
            if (m_anyErrorOnInit)
            {
                DestroyScannerInterfaceIfNecessary();
                return;
            }
            State = ScannerState.Ready;
        }

        private void DestroyScannerInterfaceIfNecessary()
        {
            if (m_pScanner != null)
            {
                StopBRILETORLiveImage();
                IScanner.Close(m_pScanner);
                m_pScanner = null;
            }
        }

        /// <summary>
        /// (Re)starts the live image in m_liveModeType with the current scan-holder fixation.
        /// </summary>
        private void StartBRILETORLiveImage()
        {
            StopBRILETORLiveImage();
            if (m_pScanner != null)
            {
                m_pScanner->StartLiveImage(m_liveModeType, m_IsScanHolderFixationActive);
                m_currentLiveImageType = m_liveModeType;
                m_ShowLiveImage = true;
            }
        }

        private void StopBRILETORLiveImage()
        {
            if (m_pScanner != null)
            {
                m_pScanner->StopLiveImage();
            }
            m_currentLiveImageType = -1;
            m_ShowLiveImage = false;
        }

        /// <summary>
        /// Runs on the thread pool for Calibrate, which waits until m_IsWorkingInBackground is
        /// cleared.
        /// </summary>
        private void DoCalibrationAsync(object state)
        {
            try
            {
                m_pScanner->CalibrateAxes(AdaptorScanProgress, AdaptorMessage);
                if (!m_AnyCalibrationErrors)
                {
                    m_ScannerNeedCalibration = false;
                }
                m_ScanProgressMainStepsDone++;
                UpdateScanProgress();
            }
            catch (Exception x)
            {
                m_AnyCalibrationErrors = true;
                ErrorReporting.HandleException(new DentalScannerException("Calibration failed: ", x), false);
            }
            finally
            {
                m_IsWorkingInBackground = false;
            }
        }
    }
}
